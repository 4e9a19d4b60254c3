using System.Security.Cryptography.X509Certificates;

namespace Garbebex.Infrastructure.ArchivoDigital;

/// <summary>
/// Carga el bundle de certificados de confianza usado al verificar firmas de XML.
/// </summary>
public interface ITruststoreLoader
{
    /// <summary>Carga los certificados del bundle.</summary>
    X509Certificate2Collection Load();

    /// <summary>Ruta del bundle de certificados.</summary>
    string BundlePath { get; }
}
