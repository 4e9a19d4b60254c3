using System.IO.Compression;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.ArchivoDigital.DropFolder;

/// <summary>
/// Extrae XMLs de un ZIP en un temp-dir efímero. Aplica defensas básicas:
/// path traversal (rechaza entries con ".." o absolutos), zip-bomb check
/// (rechaza si el expansion total supera <c>MaxUncompressedTotalBytes</c>) y
/// cap de cantidad de archivos (<c>MaxFilesPerZip</c>). Spec:
/// ``docs/specs/cce-import.md §"Atributos de calidad" — zip-slip path traversal``.
/// </summary>
public sealed class ZipExtractor : IZipExtractor
{
    /// <summary>
    /// Cap de cantidad de XMLs por ZIP.
    /// </summary>
    public const int MaxFilesPerZip = 1000;

    /// <summary>Cap dura de bytes descomprimidos — defensa contra zip bombs.</summary>
    public const long MaxUncompressedTotalBytes = 500L * 1024 * 1024; // 500 MB

    private readonly ILogger<ZipExtractor> _logger;

    public ZipExtractor(ILogger<ZipExtractor> logger)
    {
        _logger = logger;
    }

    public async Task<IReadOnlyList<string>> ExtractAsync(string zipPath, string tempDir, CancellationToken ct)
    {
        if (!File.Exists(zipPath))
        {
            throw new ZipExtractionRejectedException("zip_not_found", $"ZIP no existe: {zipPath}");
        }

        // The temp directory is created before opening the ZIP. The full path is then resolved
        // once so the containment check below compares absolute paths.
        Directory.CreateDirectory(tempDir);
        var tempDirFull = Path.GetFullPath(tempDir);

        var extracted = new List<string>();

        // Both passes read this same open archive, so the entry list checked is exactly the list
        // extracted.
        using var archive = ZipFile.OpenRead(zipPath);

        // Pre-scan: contar entries XML + sumar tamaño descomprimido antes de extraer.
        // Defensa zip-bomb barata (SRE C-4): no descomprimimos a disco para detectar.
        var xmlEntries = archive.Entries
            .Where(e => !string.IsNullOrEmpty(e.Name))
            .Where(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // The cap counts only .xml entries. Directory entries with an empty Name and non-XML files
        // never count toward it and are never extracted.
        if (xmlEntries.Count > MaxFilesPerZip)
        {
            throw new ZipExtractionRejectedException(
                "zip_cap_exceeded",
                $"ZIP excede cap de {MaxFilesPerZip} archivos — separá en múltiples ZIPs.");
        }

        // Sizes are summed over all XML entries before anything is written. For example, 600
        // entries of 1 MB each reach 600 MB and reject the whole ZIP with no partial output.
        long totalUncompressed = 0;
        foreach (var entry in xmlEntries)
        {
            // Path traversal: el FullName debe quedar dentro de tempDir (no puede haber ".." o
            // absolutos, ni device drives tipo "C:\" en Windows).
            if (HasPathTraversal(entry.FullName))
            {
                throw new ZipExtractionRejectedException(
                    "zip_path_traversal",
                    $"ZIP contiene path traversal en entry: {entry.FullName}");
            }

            // entry.Length is the uncompressed size declared in the archive header. This check
            // relies on that declared value, not on bytes actually read.
            totalUncompressed += entry.Length;
            if (totalUncompressed > MaxUncompressedTotalBytes)
            {
                throw new ZipExtractionRejectedException(
                    "zip_bomb",
                    $"ZIP descomprimido excede {MaxUncompressedTotalBytes / (1024 * 1024)} MB (zip-bomb sospechado).");
            }
        }

        // Segunda pasada: extraer archivos XML validados al temp-dir.
        foreach (var entry in xmlEntries)
        {
            // Cancellation is checked between entries. Files already written stay in tempDir and
            // are not removed here.
            ct.ThrowIfCancellationRequested();

            // El entry.FullName puede contener subdirectorios — el SUNAT estructura es plana.
            // Sanitizamos: usamos sólo el file name (strip cualquier subdir).
            var fileName = Path.GetFileName(entry.FullName);
            // Path.GetFileName drops any folders in the entry name, so all files land flat in
            // tempDir.
            var destPath = Path.GetFullPath(Path.Combine(tempDirFull, fileName));

            // Defensa extra: el destPath debe quedar dentro de tempDirFull.
            if (!destPath.StartsWith(tempDirFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new ZipExtractionRejectedException(
                    "zip_path_traversal",
                    $"Path resuelto fuera de tempDir: {destPath}");
            }

            // Disambiguar si el nombre se repite (rare en SUNAT — el nombre suele ser único).
            destPath = MakeUniquePath(destPath);

            await using var src = entry.Open();
            // File.Create truncates any existing file. That is only reached after MakeUniquePath
            // has picked a name not on disk.
            await using var dst = File.Create(destPath);
            await src.CopyToAsync(dst, ct).ConfigureAwait(false);

            extracted.Add(destPath);
        }

        _logger.LogInformation(
            "ZipExtractor: {Count} XMLs extraídos de {Zip}",
            extracted.Count, zipPath);

        return extracted;
    }

    /// <summary>
    /// Detecta intentos de path traversal en el nombre del entry del ZIP. Spec
    /// (``Atributos de calidad — zip-slip``). Defensa también contra ``C:\``/``/``/UNC.
    /// </summary>
    private static bool HasPathTraversal(string entryFullName)
    {
        // An empty name is not flagged here. Entries with an empty Name are already filtered out
        // before this is called.
        if (string.IsNullOrEmpty(entryFullName)) return false;

        // ".." en cualquier momento del path
        if (entryFullName.Contains("..", StringComparison.Ordinal)) return true;

        // Device drive Windows (caso "C:\evil.exe") o Unix-abs ("/etc/passwd") o UNC ("\\\\server\\share")
        if (entryFullName.Length >= 2 && entryFullName[1] == ':') return true;
        // A leading slash or backslash covers Unix absolute paths and UNC paths that start with
        // two backslashes.
        if (entryFullName.StartsWith('/') || entryFullName.StartsWith('\\')) return true;

        return false;
    }

    private static string MakeUniquePath(string path)
    {
        if (!File.Exists(path)) return path;

        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // Suffixes 1 through 9999 are tried. If all are taken, the method throws rather than
        // overwrite.
        for (var i = 1; i < 10_000; i++)
        {
            var candidate = Path.Combine(dir, $"{stem}-{i}{ext}");
            if (!File.Exists(candidate)) return candidate;
        }

        throw new InvalidOperationException("No se pudo generar nombre único.");
    }
}

/// <summary>Excepción lanzada cuando un ZIP es rechazado por las defensas del extractor
/// (path traversal, zip-cap o zip-bomb). El caller decide si loggea → mueve a errors/.</summary>
public sealed class ZipExtractionRejectedException : Exception
{
    /// <summary>
    /// Reason is a short machine code such as zip_bomb or zip_path_traversal, kept apart from the
    /// human message for callers to branch on.
    /// </summary>
    public string Reason { get; }
    public ZipExtractionRejectedException(string reason, string message) : base(message)
    {
        Reason = reason;
    }
}
