/*
 * Runs as a hosted background service that, every five minutes, reads the company ids from the
 * Empresas table and makes sure each one has pending, processed and rejected folders under the
 * inbox root and a file watcher on its pending folder. New or renamed .xml and .zip files, plus
 * any such files still sitting in pending at each rescan, become jobs written to the worker's
 * channel. The worker's consumer loop starts first and shares the stopping token. On shutdown the
 * watchers are disposed, then the channel writer is completed and the consumer task is awaited.
 * Watchers are kept per company id in a dictionary guarded by a lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garbebex.Infrastructure.ArchivoDigital.DropFolder.Internal;
using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.ArchivoDigital.DropFolder;

/// <summary>
/// BackgroundService que enumera las empresas activas y crea/actualiza FileSystemWatchers
/// bajo <c>{InboxRoot}/{empresaId}/pending/</c>. Cada evento Created/Renamed encola un
/// <see cref="DropFolderJob"/> en <see cref="DropFolderWorker"/>.
/// </summary>
public sealed class DropFolderWatcher : BackgroundService
{
    /// <summary>
    /// Pause between rescans. It is also the longest wait before a file the watcher missed is found
    /// by the existing-files sweep.
    /// </summary>
    private static readonly TimeSpan RescanInterval = TimeSpan.FromMinutes(5);

    private readonly IServiceProvider _services;
    private readonly DropFolderWorker _worker;
    private readonly IConfiguration _cfg;
    private readonly ILogger<DropFolderWatcher> _logger;
    /// <summary>
    /// Holds one watcher per company id. Entries are only removed all at once, by DisposeWatchers.
    /// </summary>
    private readonly Dictionary<Guid, FileSystemWatcher> _watchers = new();
    private readonly object _watchersLock = new();

    public DropFolderWatcher(
        IServiceProvider services,
        DropFolderWorker worker,
        IConfiguration cfg,
        ILogger<DropFolderWatcher> logger)
    {
        _services = services;
        _worker = worker;
        _cfg = cfg;
        _logger = logger;
    }

    /// <summary>
    /// The path is resolved again on every access, in this order: the configuration key, then the
    /// environment variable, then CommonApplicationData/Garbebex/inbox.
    /// </summary>
    public string InboxRoot => _cfg["Garbebex:ArchivoDigital:InboxRoot"]
        ?? Environment.GetEnvironmentVariable("GARBEBEX_ARCHIVO_INBOX_ROOT")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garbebex", "inbox");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("DropFolderWatcher iniciado en {Root}", InboxRoot);

        // The consumer starts before the first rescan because the channel is bounded. Once 1000
        // jobs are queued, writes would wait forever without a reader.
        var workerTask = Task.Run(() => _worker.RunAsync(stoppingToken), stoppingToken);

        // Loop principal: re-escanear empresas cada N para activar/desactivar watchers.
        while (!stoppingToken.IsCancellationRequested)
        {
            // A failed rescan, for example a database or I/O error, is only logged. The loop still
            // waits the interval and tries again.
            try
            {
                await RescanEmpresasAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DropFolderWatcher: rescan empresas falló");
            }

            try
            {
                // Cancellation ends the delay early. The while condition then sees the stop
                // request and leaves the loop.
                await Task.Delay(RescanInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // stop signal.
            }
        }

        // Watchers are stopped before the writer is completed so that no new events try to write.
        // Late fire-and-forget writes that fail on the closed channel are caught and logged in
        // EnqueueAsync.
        DisposeWatchers();
        _worker.Writer.Complete();
        // The consumer reads with the same cancelled token, so it usually ends with
        // OperationCanceledException, which is swallowed here.
        try { await workerTask.ConfigureAwait(false); } catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Uses a new DI scope for each rescan because the DbContext is scoped. For each id it ensures
    /// the watcher first and then sweeps existing files. Because of this, every eligible file still
    /// in pending is queued again at each rescan.
    /// </summary>
    internal async Task RescanEmpresasAsync(CancellationToken ct)
    {
        await using var scope = _services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();
        await SystemScopeHelper.ApplyAsync(db, ct).ConfigureAwait(false);

        // El path del watcher es {InboxRoot}/{empresaId}/, con el GUID de la tabla Empresas (PK).
        var ids = await db.Empresas.Select(e => e.Id).ToListAsync(ct).ConfigureAwait(false);

        // Creates the root up front. CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(InboxRoot);

        foreach (var empresaId in ids)
        {
            EnsureWatcher(empresaId);
            await EnqueueExistingFilesAsync(empresaId, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns early if the id already has a watcher. Otherwise it creates the three subfolders and
    /// starts watching pending, with the dictionary lock held only for the lookup and the insert.
    /// </summary>
    private void EnsureWatcher(Guid empresaId)
    {
        lock (_watchersLock)
        {
            if (_watchers.ContainsKey(empresaId))
                return;
        }

        string inboxEmpresa = Path.Combine(InboxRoot, empresaId.ToString());
        string pending = Path.Combine(inboxEmpresa, "pending");
        Directory.CreateDirectory(pending);
        Directory.CreateDirectory(Path.Combine(inboxEmpresa, "processed"));
        Directory.CreateDirectory(Path.Combine(inboxEmpresa, "rejected"));

        // Events start before the handlers are attached. Files that arrive in that gap are picked
        // up by the sweep that runs right after this method.
        var fsw = new FileSystemWatcher(pending)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            IncludeSubdirectories = false,
            EnableRaisingEvents = true,
        };
        // With several filters a file is reported if any pattern matches. EnqueueIfRelevant checks
        // the extension again, ignoring case.
        fsw.Filters.Add("*.xml");
        fsw.Filters.Add("*.zip");

        // Renamed covers files written under another name and then renamed to .xml or .zip. The
        // job carries the company folder, not the global root, and the worker builds processed/
        // and rejected/ under it.
        fsw.Created += (_, e) => EnqueueIfRelevant(empresaId, inboxEmpresa, e.FullPath);
        fsw.Renamed += (_, e) => EnqueueIfRelevant(empresaId, inboxEmpresa, e.FullPath);

        lock (_watchersLock)
        {
            _watchers[empresaId] = fsw;
        }

        _logger.LogInformation(
            "DropFolderWatcher: watcher activo para empresa={EmpresaId} pending={Path}",
            empresaId, pending);
    }

    /// <summary>
    /// Queues every .xml or .zip file already in pending, such as files dropped while the service
    /// was down or files skipped on an earlier pass.
    /// </summary>
    private async Task EnqueueExistingFilesAsync(Guid empresaId, CancellationToken ct)
    {
        string inboxEmpresa = Path.Combine(InboxRoot, empresaId.ToString());
        string pending = Path.Combine(inboxEmpresa, "pending");
        if (!Directory.Exists(pending)) return;

        foreach (var file in Directory.EnumerateFiles(pending, "*.*", SearchOption.TopDirectoryOnly))
        {
            // The check ignores case, so "FACTURA.XML" becomes ".xml" and is accepted.
            var ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext != ".xml" && ext != ".zip") continue;
            ct.ThrowIfCancellationRequested();
            await EnqueueAsync(empresaId, inboxEmpresa, file, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The inboxRoot parameter receives the per-company folder. WriteAsync waits while the channel
    /// is full. Any failure (cancellation, closed channel) is logged and the job is dropped, which
    /// leaves the file in pending for the next rescan.
    /// </summary>
    private async Task EnqueueAsync(Guid empresaId, string inboxRoot, string path, CancellationToken ct)
    {
        try
        {
            await _worker.Writer.WriteAsync(new DropFolderJob(empresaId, inboxRoot, path), ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DropFolderWatcher: no se pudo encolar {Path}", path);
        }
    }

    /// <summary>
    /// Runs on the watcher's event thread. Enqueuing is not awaited, so a full channel does not
    /// block event delivery.
    /// </summary>
    private void EnqueueIfRelevant(Guid empresaId, string inboxRoot, string fullPath)
    {
        var ext = Path.GetExtension(fullPath).ToLowerInvariant();
        if (ext != ".xml" && ext != ".zip") return;

        // No esperar en el event handler; fire-and-forget con cancel default.
        _ = EnqueueAsync(empresaId, inboxRoot, fullPath, CancellationToken.None);
    }

    /// <summary>
    /// Disposing each watcher is best effort, so one failure does not stop the others from being
    /// released.
    /// </summary>
    private void DisposeWatchers()
    {
        lock (_watchersLock)
        {
            foreach (var fsw in _watchers.Values)
            {
                try
                {
                    // Events are turned off before disposing so no handler runs while the watcher
                    // is torn down.
                    fsw.EnableRaisingEvents = false;
                    fsw.Dispose();
                }
                catch
                {
                    // best-effort.
                }
            }
            _watchers.Clear();
        }
    }
}
