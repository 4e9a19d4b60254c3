/*
 * Holds a bounded channel of up to 1000 jobs; the watcher writes to it and RunAsync reads and
 * handles one job at a time. Each job first waits until the file size stops changing. It then
 * either ingests a single XML or extracts a ZIP to a temporary folder and ingests each extracted
 * XML, using an IXmlIngestor from a new DI scope. The results decide whether the source file moves
 * into the company's processed or rejected folder. Rejections also write a .reason.txt next to the
 * moved file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Garbebex.Infrastructure.ArchivoDigital.DropFolder.Internal;
using Garbebex.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.ArchivoDigital.DropFolder;

/// <summary>
/// Consume <see cref="DropFolderJob"/>s del canal y los procesa con la ingesta activa.
/// Crea un scope por job (la DI scoped del Ingestor/DbContext no vive en singleton).
/// </summary>
public sealed class DropFolderWorker
{
    /// <summary>
    /// Bounded with FullMode.Wait, so writers wait for free space rather than dropping jobs.
    /// </summary>
    private readonly Channel<DropFolderJob> _channel;
    private readonly IServiceProvider _services;
    private readonly IZipExtractor _zipExtractor;
    private readonly ILogger<DropFolderWorker> _logger;

    public DropFolderWorker(
        IServiceProvider services,
        IZipExtractor zipExtractor,
        ILogger<DropFolderWorker> logger)
    {
        _services = services;
        _zipExtractor = zipExtractor;
        _logger = logger;
        _channel = Channel.CreateBounded<DropFolderJob>(new BoundedChannelOptions(1000)
        {
            FullMode = BoundedChannelFullMode.Wait,
        });
    }

    /// <summary>
    /// Exposed so the watcher can write jobs and complete the channel at shutdown.
    /// </summary>
    public ChannelWriter<DropFolderJob> Writer => _channel.Writer;

    /// <summary>
    /// Ends when the writer is completed and the channel is empty, or throws
    /// OperationCanceledException once ct is cancelled. Any exception from a job is logged and the
    /// file goes to rejected as internal_error, so the loop keeps going.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        await foreach (var job in _channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
        {
            try
            {
                await ProcessJobAsync(job, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DropFolderWorker: error procesando {Path}", job.SourcePath);
                MoveToRejected(job, "internal_error", ex.Message);
            }
        }
    }

    /// <summary>
    /// An unstable file is left in pending without being moved. The next rescan's sweep queues it
    /// again.
    /// </summary>
    internal async Task ProcessJobAsync(DropFolderJob job, CancellationToken ct)
    {
        // Esperar a que el archivo este estable (no escritura en curso).
        var stable = await WaitFileStableAsync(job.SourcePath, ct).ConfigureAwait(false);
        if (!stable)
        {
            _logger.LogWarning("DropFolderWorker: archivo inestable, skip {Path}", job.SourcePath);
            return;
        }

        // The extension is lowercased before the match. Any extension other than .xml or .zip is
        // moved to rejected with the reason unsupported_extension.
        var ext = Path.GetExtension(job.SourcePath).ToLowerInvariant();
        if (ext == ".xml")
        {
            await ProcessSingleXmlAsync(job, ct).ConfigureAwait(false);
        }
        else if (ext == ".zip")
        {
            await ProcessZipAsync(job, ct).ConfigureAwait(false);
        }
        else
        {
            MoveToRejected(job, "unsupported_extension", $"Extensión no soportada: {ext}");
        }
    }

    /// <summary>
    /// Scope setup happens before the try block. Failures there reach RunAsync and become
    /// internal_error, not ingest_exception.
    /// </summary>
    private async Task ProcessSingleXmlAsync(DropFolderJob job, CancellationToken ct)
    {
        await using var scope = _services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();
        await SystemScopeHelper.ApplyAsync(db, ct).ConfigureAwait(false);
        var ingestor = scope.ServiceProvider.GetRequiredService<IXmlIngestor>();

        try
        {
            byte[] content = await File.ReadAllBytesAsync(job.SourcePath, ct).ConfigureAwait(false);

            var summary = await ingestor
                .IngestSingleXmlAsync(job.EmpresaId, null, "DROP_FOLDER", content,
                    Path.GetFileName(job.SourcePath), ct)
                .ConfigureAwait(false);

            // Success means exactly one document ingested or exactly one duplicate. A duplicate
            // counts as processed, so re-dropping a known file does not land in rejected.
            if (summary.Ingested == 1 || summary.Duplicates == 1)
            {
                MoveToProcessed(job);
            }
            else
            {
                MoveToRejected(job, "ingest_rejected",
                    $"Ingestor devolvió: {JsonSerializer.Serialize(summary)}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "DropFolderWorker: error ingestando XML {Path}", job.SourcePath);
            MoveToRejected(job, "ingest_exception", ex.Message);
        }
    }

    /// <summary>
    /// Each job gets its own temp folder named with a new GUID, and the finally block always tries
    /// to delete it. Extraction errors other than ZipExtractionRejectedException reach RunAsync as
    /// internal_error.
    /// </summary>
    private async Task ProcessZipAsync(DropFolderJob job, CancellationToken ct)
    {
        var tempDir = Path.Combine(Path.GetTempPath(), $"drop-{Guid.NewGuid():N}");

        try
        {
            IReadOnlyList<string> xmlPaths;
            try
            {
                xmlPaths = await _zipExtractor.ExtractAsync(job.SourcePath, tempDir, ct).ConfigureAwait(false);
            }
            catch (ZipExtractionRejectedException ex)
            {
                MoveToRejected(job, ex.Reason, ex.Message);
                return;
            }

            await using var scope = _services.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();
            await SystemScopeHelper.ApplyAsync(db, ct).ConfigureAwait(false);
            var ingestor = scope.ServiceProvider.GetRequiredService<IXmlIngestor>();

            int total = 0;
            int ingested = 0;
            int duplicates = 0;
            int rejected = 0;

            // Each XML is ingested on its own. An exception counts as one rejection and does not
            // stop the rest. Counts are summed from the summaries, so they are not capped by
            // total.
            foreach (var xmlPath in xmlPaths)
            {
                ct.ThrowIfCancellationRequested();

                total++;
                try
                {
                    var content = await File.ReadAllBytesAsync(xmlPath, ct).ConfigureAwait(false);
                    var summary = await ingestor.IngestSingleXmlAsync(
                            job.EmpresaId, null, "DROP_FOLDER", content, Path.GetFileName(xmlPath), ct)
                        .ConfigureAwait(false);

                    ingested += summary.Ingested;
                    duplicates += summary.Duplicates;
                    rejected += summary.Rejected;
                }
                catch (Exception ex)
                {
                    rejected++;
                    _logger.LogWarning(ex, "DropFolderWorker: XML del ZIP {Xml} falló", xmlPath);
                }
            }

            _logger.LogInformation(
                "DropFolderWorker: ZIP {Zip} procesado: total={Total} ingest={Ing} dup={Dup} reject={Rej}",
                job.SourcePath, total, ingested, duplicates, rejected);

            // The ZIP is rejected only when every XML was rejected. For example, total=3 with
            // ingested=1 and rejected=2 goes to processed, while total=3 with rejected=3 goes to
            // rejected. An empty ZIP (total=0) goes to processed.
            if (total > 0 && rejected == total)
            {
                MoveToRejected(job, "ingest_rejected",
                    $"Todos los XML del ZIP fallaron o fueron rechazados: total={total}");
                return;
            }

            MoveToProcessed(job);
        }
        finally
        {
            try
            {
                // Cleanup is best effort. A locked temp file does not turn a finished job into a
                // failure.
                if (Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true);
            }
            catch
            {
                // best-effort.
            }
        }
    }

    /// <summary>
    /// If the move fails, the error is only logged. The file stays in pending and is queued again
    /// on the next rescan.
    /// </summary>
    private void MoveToProcessed(DropFolderJob job)
    {
        var target = Path.Combine(job.InboxRoot, "processed");
        Directory.CreateDirectory(target);
        var dest = MakeUniquePath(Path.Combine(target, Path.GetFileName(job.SourcePath)));
        try
        {
            File.Move(job.SourcePath, dest);
            _logger.LogInformation("DropFolderWorker: moved processed {From} -> {To}", job.SourcePath, dest);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DropFolderWorker: no se pudo mover a processed {Path}", job.SourcePath);
        }
    }

    /// <summary>
    /// The reason file is named after the final destination, for example
    /// rejected/a-1.xml.reason.txt. It is written only if the move succeeded, and it stamps the UTC
    /// time in round-trip "O" format.
    /// </summary>
    private void MoveToRejected(DropFolderJob job, string reason, string detail)
    {
        var target = Path.Combine(job.InboxRoot, "rejected");
        Directory.CreateDirectory(target);
        var dest = MakeUniquePath(Path.Combine(target, Path.GetFileName(job.SourcePath)));
        try
        {
            File.Move(job.SourcePath, dest);
            var meta = dest + ".reason.txt";
            File.WriteAllText(meta, $"reason: {reason}\ndetail: {detail}\nat: {DateTimeOffset.UtcNow:O}\n");
            _logger.LogInformation("DropFolderWorker: rejected {From} reason={Reason}", job.SourcePath, reason);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DropFolderWorker: no se pudo mover a rejected {Path}", job.SourcePath);
        }
    }

    /// <summary>
    /// Espera a que el archivo deje de crecer (escritura terminada).
    /// Lee el tamaño dos veces con una pausa; si ambas lecturas son idénticas, lo damos estable.
    /// </summary>
    private static async Task<bool> WaitFileStableAsync(string path, CancellationToken ct)
    {
        // A failed read, a deleted file or cancellation during the delay all return false. For
        // example, 1000 bytes and then 1500 bytes also returns false, and the job is skipped.
        try
        {
            long size1 = new FileInfo(path).Length;
            await Task.Delay(500, ct).ConfigureAwait(false);
            if (!File.Exists(path)) return false;
            long size2 = new FileInfo(path).Length;
            return size1 == size2;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// If factura.xml already exists, it tries factura-1.xml, factura-2.xml and so on up to 9999.
    /// If all of those are taken it returns the original path, and File.Move then fails because it
    /// does not overwrite; the caller logs that.
    /// </summary>
    private static string MakeUniquePath(string path)
    {
        if (!File.Exists(path)) return path;

        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);

        for (int i = 1; i < 10000; i++)
        {
            var candidate = Path.Combine(dir, $"{name}-{i}{ext}");
            if (!File.Exists(candidate)) return candidate;
        }

        return path;
    }
}
