/*
 * Resolves a 16-character lowercase hex machine id that must agree between a file and the
 * machine_id row of system_info. GetOrGenerateAsync holds a static semaphore so only one
 * resolution runs at a time in the process, then reads both stores. A value found in only one
 * store is copied to the other, two differing values throw MachineIdConsistencyException, and with
 * neither a fresh id is hashed from the hardware fingerprint plus a random salt and written to
 * both. A stored value that fails the format check throws instead of being replaced.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Garbebex.Domain;
using Garbebex.Domain.Entities;
using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.MachineId;

/// <summary>
/// Resuelve el machine_id del cliente:
/// - Si ya existe machine_id de una sola fuente válida, se reutiliza como fuente de verdad y se propaga a la otra.
/// - Si existe en ambas y coinciden, se reutiliza; si discrepan, se aborta (corrupción).
/// - Si no existe en ninguna, se genera una vez y se propaga a ambas.
///
/// Concurrencia: el semáforo de proceso serializa hilos del mismo proceso.
/// </summary>
public sealed class MachineIdProvider : IMachineIdProvider
{
    /// <summary>
    /// Every value read from either store, and every generated one, must match this pattern:
    /// exactly 16 characters from 0-9 and a-f, so uppercase hex is rejected.
    /// </summary>
    private static readonly Regex MachineIdFormat = new("^[0-9a-f]{16}$", RegexOptions.Compiled);
    /// <summary>
    /// Because the lock is static, every instance in the process shares it; other processes are not
    /// covered by it.
    /// </summary>
    private static readonly SemaphoreSlim ProcessLock = new(1, 1);

    private readonly IHardwareFingerprint _fingerprint;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<MachineIdProvider> _logger;
    private readonly string _machineIdFile;

    private const string SystemInfoKey = "machine_id";

    public MachineIdProvider(
        IHardwareFingerprint fingerprint,
        IServiceScopeFactory scopeFactory,
        ILogger<MachineIdProvider> logger,
        string? machineIdFile = null)
    {
        _fingerprint = fingerprint;
        _scopeFactory = scopeFactory;
        _logger = logger;
        // Callers can pass another path; otherwise the file sits in a Garbebex folder under the
        // machine-wide application data folder.
        _machineIdFile = machineIdFile
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Garbebex", "machine_id");
    }

    public async Task<string> GetOrGenerateAsync(CancellationToken cancellationToken)
    {
        // Waiting honours the token. If the wait is cancelled, the lock was never taken, and the
        // Release in finally is not reached.
        await ProcessLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ResolveAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ProcessLock.Release();
        }
    }

    private async Task<string> ResolveAsync(CancellationToken ct)
    {
        var fromFile = TryReadFile();
        var fromDb = await TryReadDbAsync(ct).ConfigureAwait(false);

        if (fromFile is not null && fromDb is not null)
        {
            if (!string.Equals(fromFile, fromDb, StringComparison.Ordinal))
            {
                throw new MachineIdConsistencyException(fromFile, fromDb);
            }

            _logger.LogInformation("machine_id_resolved source=both_match machine_id={MachineId}",
                fromFile);
            return fromFile;
        }

        if (fromFile is not null)
        {
            await PersistDbAsync(fromFile, ct).ConfigureAwait(false);
            _logger.LogInformation("machine_id_resolved source=reused_from_file backfilled_db machine_id={MachineId}",
                fromFile);
            return fromFile;
        }

        if (fromDb is not null)
        {
            // The file is rewritten from the database. This path logs at Warning level, since the
            // file was missing or could not be read.
            WriteFile(fromDb);
            _logger.LogWarning("machine_id_resolved source=recovered_from_db machine_id={MachineId}",
                fromDb);
            return fromDb;
        }

        var fresh = GenerateFresh();
        // The file is written before the database row, so a failed save leaves the file in place
        // as the source that the next call reuses and backfills.
        WriteFile(fresh);
        await PersistDbAsync(fresh, ct).ConfigureAwait(false);
        _logger.LogInformation("machine_id_resolved source=fresh machine_id={MachineId}",
            fresh);
        return fresh;
    }

    private string GenerateFresh()
    {
        var snapshot = _fingerprint.Capture();
        var salt = RandomNumberGenerator.GetBytes(16);
        // Null components become empty text, so a missing disk serial gives "cpu::board:salt",
        // where the salt is 32 hex characters. The salt makes each call yield a different id even
        // on the same hardware, so stability depends on the stored copies.
        var canonical = $"{snapshot.CpuId}:{snapshot.DiskId}:{snapshot.BoardId}:{Convert.ToHexString(salt)}";
        var bytes = Encoding.UTF8.GetBytes(canonical);
        var hash = SHA256.HashData(bytes);
        // The first 8 of the 32 hash bytes become 16 hex digits, which are lowercased to fit the
        // format.
        var hex = Convert.ToHexString(hash, 0, 8).ToLowerInvariant();

        if (!MachineIdFormat.IsMatch(hex))
            throw new InvalidOperationException($"machine_id generado con formato inválido: '{hex}'.");

        return hex;
    }

    private string? TryReadFile()
    {
        if (!File.Exists(_machineIdFile)) return null;
        try
        {
            // Surrounding whitespace, such as a trailing newline, is trimmed before validation.
            var content = File.ReadAllText(_machineIdFile).Trim();
            if (!MachineIdFormat.IsMatch(content))
            {
                _logger.LogError("machine_id_file_invalid_format file={File} length={Length}",
                    _machineIdFile, content.Length);
                // InvalidDataException is not among the types caught below, so a malformed file
                // stops resolution instead of being treated as absent.
                throw new InvalidDataException(
                    $"El archivo {_machineIdFile} contiene un valor que no respeta el formato ^[0-9a-f]{{16}}$. Revisar manualmente.");
            }
            return content;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            _logger.LogWarning(ex, "machine_id_file_read_failed file={File}", _machineIdFile);
            return null;
        }
    }

    private void WriteFile(string machineId)
    {
        // The parent directory is created on first write; WriteAllText overwrites any existing
        // content.
        var dir = Path.GetDirectoryName(_machineIdFile);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        File.WriteAllText(_machineIdFile, machineId);
    }

    private async Task<string?> TryReadDbAsync(CancellationToken ct)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var ctx = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();
        // Each call opens its own DI scope and disposes the DbContext along with it.
        var entry = await ctx.SystemInfo.FirstOrDefaultAsync(x => x.Key == SystemInfoKey, ct).ConfigureAwait(false);
        if (entry is null) return null;
        if (!MachineIdFormat.IsMatch(entry.Value))
        {
            _logger.LogError("machine_id_db_invalid_format value_length={Length}", entry.Value.Length);
            throw new InvalidDataException("system_info[machine_id] contiene un valor que no respeta el formato ^[0-9a-f]{16}$.");
        }
        return entry.Value;
    }

    private async Task PersistDbAsync(string machineId, CancellationToken ct)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var ctx = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();
        var existing = await ctx.SystemInfo.FirstOrDefaultAsync(x => x.Key == SystemInfoKey, ct).ConfigureAwait(false);
        if (existing is null)
        {
            ctx.SystemInfo.Add(new SystemInfoEntry
            {
                Key = SystemInfoKey,
                Value = machineId,
                UpdatedAt = DateTimeOffset.UtcNow
            });
        }
        else
        {
            // If the same value is already stored, there is nothing to save; a different value
            // throws rather than being overwritten.
            if (string.Equals(existing.Value, machineId, StringComparison.Ordinal))
                return;
            throw new MachineIdConsistencyException(machineId, existing.Value);
        }
        await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
    }
}
