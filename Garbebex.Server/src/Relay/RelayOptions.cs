namespace Garbebex.Server.Relay;

/// <summary>
/// Túnel WebSocket hacia el relay-gateway (ver <see cref="RelayConnectionHostedService"/>).
/// </summary>
public sealed class RelayOptions
{
    /// <summary><c>GARBEBEX_RELAY_DISABLED=true</c>: no se abre el túnel.</summary>
    public bool Disabled { get; set; }

    /// <summary>URL WebSocket del gateway (<c>ws(s)://host/connect</c>). Vacía = sin relay.</summary>
    public string ConnectUrl { get; set; } = string.Empty;

    /// <summary>Este mismo servidor, donde se reproducen los requests tunelizados.</summary>
    public string LocalTargetUrl { get; set; } =
        $"http://localhost:{(int.TryParse(Environment.GetEnvironmentVariable("GARBEBEX_SERVER_PORT"), out var p) && p > 0 ? p : 5000)}";
}
