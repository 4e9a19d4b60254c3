/*
 * Entry point that lets only one instance run: a second launch brings the existing one to the
 * front and exits with 0. Otherwise it starts the Avalonia desktop lifetime. Any startup or
 * runtime exception is written to the crash log and returns exit code 1.
 */
using System;
using Avalonia;
using Garbebex.Desktop.Services;

namespace Garbebex.Desktop;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            using var instance = SingleInstanceGuard.Acquire();
            if (!instance.IsPrimary)
            {
                instance.BringExistingToFront();
                return 0;
            }

            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
            return 0;
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            return 1;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
