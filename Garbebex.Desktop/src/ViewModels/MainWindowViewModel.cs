/*
 * Holds the main window's connection state and turns it into display values: a Spanish status
 * line, a hex indicator colour and visibility flags for the machine id and diagnostics panels.
 * ApplyConnecting, ApplyHealthy, ApplyDown and ApplyDiagnostics are the only methods that change
 * the state. The text, colour and flags are computed from it on each read, and change
 * notifications keep bound views current.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Garbebex.Desktop.Models;

namespace Garbebex.Desktop.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Changing the status also raises change notifications for every property computed from it, so
    /// bindings re-read the text, colour and flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusMessage))]
    [NotifyPropertyChangedFor(nameof(IndicatorBrush))]
    [NotifyPropertyChangedFor(nameof(IsConnected))]
    [NotifyPropertyChangedFor(nameof(ShowMachineId))]
    [NotifyPropertyChangedFor(nameof(ShowDiagnostics))]
    private ConnectionStatus _connectionStatus;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMachineId))]
    private string _machineId = "";

    [ObservableProperty]
    private string _serverVersion = "";

    [ObservableProperty]
    private DateTimeOffset? _lastPolledAt;

    [ObservableProperty]
    private string _installedVersion = "";

    [ObservableProperty]
    private string _diagnosticsText = "";

    /// <summary>
    /// Any status outside the three handled values shows the unknown text. The indicator colour
    /// below shows grey in the same case.
    /// </summary>
    public string StatusMessage => ConnectionStatus switch
    {
        ConnectionStatus.Connecting => "Conectando al servidor de Garbebex...",
        ConnectionStatus.Connected  => "Conectado a Garbebex",
        ConnectionStatus.Down       => "El servidor de Garbebex no responde. Reintentando...",
        _                           => "Estado desconocido",
    };

    public string IndicatorBrush => ConnectionStatus switch
    {
        ConnectionStatus.Connecting => "#F5A623",
        ConnectionStatus.Connected  => "#4CAF50",
        ConnectionStatus.Down       => "#E55050",
        _                           => "#999999",
    };

    public bool IsConnected    => ConnectionStatus == ConnectionStatus.Connected;
    /// <summary>
    /// Hidden when the id is blank even while connected, and hidden on Down even when an id from an
    /// earlier healthy poll is still stored.
    /// </summary>
    public bool ShowMachineId  => IsConnected && !string.IsNullOrWhiteSpace(MachineId);
    public bool ShowDiagnostics => ConnectionStatus == ConnectionStatus.Down;

    /// <summary>
    /// ShowMachineId is raised again when MachineId changes, so the id shows on the first healthy poll.
    /// </summary>
    public void ApplyHealthy(HealthSnapshot snapshot)
    {
        // The null check runs before any property is set, so a null snapshot leaves the state as
        // it was.
        ArgumentNullException.ThrowIfNull(snapshot);
        ConnectionStatus = ConnectionStatus.Connected;
        MachineId        = snapshot.MachineId;
        ServerVersion    = snapshot.Version;
        LastPolledAt     = snapshot.PolledAt;
        // Clearing the text here hides old failure details once the server answers again.
        DiagnosticsText  = "";
    }

    public void ApplyDown(DateTimeOffset polledAt)
    {
        // MachineId, ServerVersion and DiagnosticsText are left as they are. Only the flags
        // derived from the status change.
        ConnectionStatus = ConnectionStatus.Down;
        LastPolledAt     = polledAt;
    }

    public void ApplyDiagnostics(string text)
    {
        // A null argument becomes an empty string, so DiagnosticsText is never null.
        DiagnosticsText = text ?? "";
    }

    public void ApplyConnecting()
    {
        // LastPolledAt is left alone, so the time of the previous poll stays visible while
        // connecting.
        ConnectionStatus = ConnectionStatus.Connecting;
    }
}
