using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Garbebex.Desktop.Services;

/// <summary>
/// Mutex con nombre por sesión de usuario: la primera instancia queda como primaria y la libera al
/// hacer Dispose; las siguientes traen la ventana existente al frente y salen.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private const string MutexName = @"Local\Garbebex.Desktop.SingleInstance";
    private const int SwRestore = 9;

    private readonly Mutex _mutex;

    private SingleInstanceGuard(Mutex mutex, bool isPrimary)
    {
        _mutex = mutex;
        IsPrimary = isPrimary;
    }

    public bool IsPrimary { get; }

    public static SingleInstanceGuard Acquire()
    {
        var mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        return new SingleInstanceGuard(mutex, createdNew);
    }

    public void BringExistingToFront()
    {
        if (!OperatingSystem.IsWindows()) return;
        using var current = Process.GetCurrentProcess();
        var existing = Process.GetProcessesByName(current.ProcessName)
            .FirstOrDefault(p => p.Id != current.Id && p.MainWindowHandle != IntPtr.Zero);
        if (existing is null) return;
        ShowWindow(existing.MainWindowHandle, SwRestore);
        SetForegroundWindow(existing.MainWindowHandle);
    }

    public void Dispose()
    {
        if (IsPrimary) _mutex.ReleaseMutex();
        _mutex.Dispose();
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
}
