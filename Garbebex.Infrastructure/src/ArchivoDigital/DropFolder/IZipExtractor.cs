namespace Garbebex.Infrastructure.ArchivoDigital.DropFolder;

/// <summary>
/// Extrae los XMLs de un ZIP en un directorio temporal.
/// </summary>
public interface IZipExtractor
{
    /// <summary>
    /// Extrae los XMLs de <paramref name="zipPath"/> en <paramref name="tempDir"/>.
    /// </summary>
    /// <returns>Rutas absolutas de los archivos extraídos.</returns>
    Task<IReadOnlyList<string>> ExtractAsync(string zipPath, string tempDir, CancellationToken ct);
}
