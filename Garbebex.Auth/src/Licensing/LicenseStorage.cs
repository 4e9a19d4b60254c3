/*
 * Keeps a single license JWT as a text file at the configured path; LicenseManager reads and
 * writes it. The path is fixed when the object is constructed.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Garbebex.Auth.Licensing;

public sealed class LicenseStorage
{
    /// <summary>
    /// An options snapshot taken at construction, so later configuration changes do not move the
    /// file path.
    /// </summary>
    private readonly GarbebexLicensingOptions _options;
    private readonly ILogger<LicenseStorage> _logger;

    public LicenseStorage(IOptions<GarbebexLicensingOptions> options, ILogger<LicenseStorage> logger)
    {
        if (options?.Value is null)
        {
            throw new ArgumentNullException(nameof(options));
        }
        _options = options.Value;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string FilePath => _options.LicenseFilePath;

    public bool Exists() => File.Exists(_options.LicenseFilePath);

    /// <summary>
    /// Returns null when the file is missing or an IOException occurs. Otherwise it returns the
    /// trimmed contents, which can be an empty string that callers treat as no license.
    /// </summary>
    public string? Read()
    {
        if (!Exists())
        {
            return null;
        }
        try
        {
            return (File.ReadAllText(_options.LicenseFilePath) ?? string.Empty).Trim();
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "license_storage_read_failed path={Path}", _options.LicenseFilePath);
            return null;
        }
    }

    public void Write(string jwt)
    {
        // A null, empty or whitespace token throws before anything touches the disk.
        ArgumentException.ThrowIfNullOrWhiteSpace(jwt);
        var dir = Path.GetDirectoryName(_options.LicenseFilePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
        // Escritura atômica — escreve em .tmp e move para o destino final.
        var tempPath = _options.LicenseFilePath + ".tmp";
        File.WriteAllText(tempPath, jwt);
        // The overwrite lets the move replace the previous license in one step. The .tmp file sits
        // beside the target in the same directory.
        File.Move(tempPath, _options.LicenseFilePath, overwrite: true);
        _logger.LogInformation("license_storage_write_ok path={Path}", _options.LicenseFilePath);
    }

    public void Delete()
    {
        // A missing file is a no-op, and delete errors are logged rather than thrown.
        if (Exists())
        {
            try
            {
                File.Delete(_options.LicenseFilePath);
                _logger.LogInformation("license_storage_delete_ok path={Path}", _options.LicenseFilePath);
            }
            catch (IOException ex)
            {
                _logger.LogWarning(ex, "license_storage_delete_failed path={Path}", _options.LicenseFilePath);
            }
        }
    }
}
