/*
 * Archives signed UBL XML documents per empresa, taken either from ZIPs in a staging folder or
 * from a single byte payload, and records duplicates, rejections and successes as hash-chained
 * events. Both entry paths run the same steps: SHA-256 of the payload, lookup of an earlier
 * document with that hash, signature check, metadata parse, file write under the archive root,
 * then a document row and its INGEST_OK event saved together. InsertEventAsync only stages rows in
 * the shared DbContext and reads the chain tip from the database, so every caller saves right
 * after it, before staging the next event.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garbebex.Domain.Entities;
using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.ArchivoDigital;

/// <summary>
/// Productor ÚNICO del Archivo Digital XML. Implementación de
/// <see cref="IXmlIngestor"/> que orquesta SHA-256 → dedup → XMLDSig
/// → metadata → filesystem → DB → hash-chain.
///
/// Invariantes:
/// - Sólo este componente INSERTa xml_document.
/// - Sólo este componente INSERTa xml_event.
/// - El XML firmado y el CDR son inmutables en disco y en BD.
/// - El IngestSummary nunca lanza por XML inválido — siempre registra el intento.
/// </summary>
public sealed class XmlIngestor : IXmlIngestor
{
    private readonly GarbebexDbContext _db;
    private readonly IXmlSignatureVerifier _verifier;
    private readonly IUblMetadataParser _parser;
    private readonly IConfiguration _cfg;
    private readonly ILogger<XmlIngestor> _logger;
    /// <summary>
    /// Optional: when null, events are still chained and stored but nothing is published.
    /// </summary>
    private readonly IXmlEventPublisher? _publisher;
    /// <summary>
    /// Optional: when null, PayloadText is stored as null.
    /// </summary>
    private readonly IIndexableTextExtractor? _textExtractor;

    public XmlIngestor(
        GarbebexDbContext db,
        IXmlSignatureVerifier verifier,
        IUblMetadataParser parser,
        IConfiguration cfg,
        ILogger<XmlIngestor> logger,
        IXmlEventPublisher? publisher = null,
        IIndexableTextExtractor? textExtractor = null)
    {
        _db = db;
        _verifier = verifier;
        _parser = parser;
        _cfg = cfg;
        _logger = logger;
        _publisher = publisher;
        _textExtractor = textExtractor;
    }

    /// <summary>
    /// Ingests every top-level ZIP of one job; the counters in the returned summary are the only
    /// record of per-ZIP errors, since exceptions are caught per ZIP.
    /// </summary>
    public async Task<IngestSummary> IngestJobAsync(
        Guid empresaId,
        Guid cceJobId,
        string stagingDir,
        CancellationToken ct)
    {
        // Shared by reference with IngestOneZipAsync, which increments the counter matching each
        // outcome.
        var summary = new MutableSummary();

        // A missing staging folder yields an all-zero summary instead of an exception.
        if (!Directory.Exists(stagingDir))
        {
            _logger.LogWarning("Staging dir no existe: {Dir}", stagingDir);
            return summary.ToRecord();
        }

        // Resolved once per job, so every ZIP in the batch lands under the same root.
        var archiveRoot = ResolveArchiveRoot();

        // Subfolders are ignored; the list is materialised so TotalZips is known before any ZIP is
        // processed.
        var zips = Directory.EnumerateFiles(stagingDir, "*.zip", SearchOption.TopDirectoryOnly).ToList();
        summary.TotalZips = zips.Count;

        foreach (var zipPath in zips)
        {
            // Cancellation is checked only between ZIPs and escapes the catch below, so a
            // cancelled job throws instead of returning a summary.
            ct.ThrowIfCancellationRequested();

            try
            {
                await IngestOneZipAsync(empresaId, cceJobId, zipPath, archiveRoot, summary, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // An exception that IngestOneZipAsync did not turn into a rejection, such as a
                // failed save of a reject event, counts as an error and the loop moves on to the
                // next ZIP.
                summary.Errors++;
                _logger.LogError(ex,
                    "Error ingiriendo ZIP {Zip}", zipPath);
            }
        }

        // Nunca hacemos throw: el IngestSummary registra todo.
        _logger.LogInformation(
            "XmlIngestor.IngestJobAsync OK job={JobId}: total={Total} ingest={Ing} dup={Dup} reject={Rej} err={Err}",
            cceJobId, summary.TotalZips, summary.Ingested, summary.Duplicates,
            summary.Rejected, summary.Errors);

        return summary.ToRecord();
    }

    /// <summary>
    /// HU-003: Ingesta de un XML individual desde API de SUNAT.
    ///
    /// Reutiliza el mismo pipeline que <see cref="IngestJobAsync"/>:
    /// SHA-256 → dedup → XMLDSig → metadata → filesystem → DB → evento.
    ///
    /// Diferencia con ZIP: el XML llega como bytes, no se extrae de un ZIP.
    /// No hay CDR asociado (aún).
    /// </summary>
    public async Task<IngestSummary> IngestSingleXmlAsync(
        Guid empresaId,
        Guid? cceJobId,
        string fuente,
        byte[] xmlBytes,
        string originalFilename,
        CancellationToken ct)
    {
        // One payload is treated as one unit, so TotalZips is 1 whatever the outcome.
        var summary = new MutableSummary { TotalZips = 1 };
        var archiveRoot = ResolveArchiveRoot();
        // Only the file name part is kept for event metadata; for example "in/a/F1.xml" becomes
        // "F1.xml".
        var filename = Path.GetFileName(originalFilename);

        try
        {
            // ── 1. Payload SHA-256 ──────────────────────────────────────────
            var sha256 = System.Security.Cryptography.SHA256.HashData(xmlBytes);
            // 32 digest bytes become 64 lowercase hex characters; this string names the archived
            // file.
            var shaHex = Convert.ToHexString(sha256).ToLowerInvariant();
            // The first 16 hex characters (8 digest bytes) identify the payload in events and logs
            // without storing the full hash there.
            var shaShort = shaHex[..16];

            // ── 2. Dedup — mismo payload SHA-256 en la misma empresa ────────
            var existing = await _db.XmlDocuments
                .Where(x => x.EmpresaId == empresaId && x.Sha256Payload == sha256)
                .Select(x => (Guid?)x.Id)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            // A match links the duplicate event to the earlier document's id; no file is written
            // and no document row is added.
            if (existing is not null)
            {
                await InsertEventAsync(empresaId, existing, "INGEST_DUPLICATE",
                    new { sha256 = shaShort, duplicate_of = existing, fuente, filename }, ct)
                    .ConfigureAwait(false);
                await _db.SaveChangesAsync(ct).ConfigureAwait(false);
                summary.Duplicates++;
                return summary.ToRecord();
            }

            // ── 3. Verificación XMLDSig ──────────────────────────────────────
            var sigResult = _verifier.Verify(xmlBytes);
            // Only Valid continues; any other status stores an event with no document id and stops
            // here.
            if (sigResult.Status != SignatureStatus.Valid)
            {
                // Malformed signatures are logged as invalid UBL, not as signature failures; any
                // other non-Valid status becomes REJECT_INVALID_SIGNATURE.
                var evType = sigResult.Status switch
                {
                    SignatureStatus.CertUntrusted => "REJECT_CERT_UNTRUSTED",
                    SignatureStatus.Malformed => "REJECT_INVALID_UBL",
                    _ => "REJECT_INVALID_SIGNATURE"
                };

                // The reason falls back to the status name when the verifier gives no text.
                await InsertEventAsync(empresaId, null, evType, new
                {
                    sha256 = shaShort,
                    reason = sigResult.RejectReason ?? sigResult.Status.ToString(),
                    cert_serial = sigResult.CertSerial,
                    cert_issuer = sigResult.CertIssuer,
                    fuente,
                    filename
                }, ct).ConfigureAwait(false);

                await _db.SaveChangesAsync(ct).ConfigureAwait(false);
                summary.Rejected++;
                return summary.ToRecord();
            }

            // ── 4. Metadata UBL ──────────────────────────────────────────────
            UblMetadata meta;
            // Only UblMetadataException is turned into a rejection; any other parser exception
            // reaches the outer catch and counts as an error.
            try
            {
                meta = _parser.Parse(xmlBytes);
            }
            catch (UblMetadataException ex)
            {
                await InsertEventAsync(empresaId, null, "REJECT_INVALID_UBL", new
                {
                    sha256 = shaShort,
                    reason = "ubl_parse_failed",
                    field = ex.Field,
                    message = ex.Message,
                    fuente,
                    filename
                }, ct).ConfigureAwait(false);

                await _db.SaveChangesAsync(ct).ConfigureAwait(false);
                summary.Rejected++;
                return summary.ToRecord();
            }

            // ── 5. Filesystem: escritura del XML ────────────────────────────
            var archivePath = BuildArchivePath(empresaId, meta.FechaEmision, shaHex);
            // Despite its name this is the full file path, the archive root joined with the
            // relative path kept in the row.
            var fullDir = Path.Combine(archiveRoot, archivePath);
            // Creates the empresa/year/month folders if they are missing.
            Directory.CreateDirectory(Path.GetDirectoryName(fullDir)!);
            // Bytes that are identical give the same hash and therefore the same path, so a
            // rewrite would hold identical content.
            await File.WriteAllBytesAsync(fullDir, xmlBytes, ct).ConfigureAwait(false);

            // ── 6. BD: XmlDocument + XmlEvent + SaveChanges atómico ────────
            var docId = Guid.NewGuid();
            try
            {
                // FilesystemPath stores the path relative to the archive root, so the root can
                // differ from one host to another.
                var doc = new XmlDocument
                {
                    Id = docId,
                    EmpresaId = empresaId,
                    CceJobId = cceJobId,
                    Fuente = fuente,
                    Sha256Payload = sha256,
                    FilesystemPath = archivePath,
                    HasCdr = false, // Ingesta por API: no hay CDR (aún)
                    TipoComprobante = meta.TipoComprobante,
                    Serie = meta.Serie,
                    Numero = meta.Numero,
                    FechaEmision = meta.FechaEmision,
                    RucEmisor = meta.RucEmisor,
                    RazonSocialEmisor = meta.RazonSocialEmisor,
                    RucReceptor = meta.RucReceptor,
                    DocumentoReceptor = meta.DocumentoReceptor,
                    Moneda = meta.Moneda,
                    MontoTotal = meta.MontoTotal,
                    // Payload aplanado para el índice de texto. Null si no hay extractor.
                    PayloadText = _textExtractor?.Extract(xmlBytes),
                    SignatureStatus = "VALID",
                    CertSerial = sigResult.CertSerial,
                    CertIssuer = sigResult.CertIssuer,
                    CertNotAfter = sigResult.CertNotAfter?.ToUniversalTime(),
                    IngestedAt = DateTimeOffset.UtcNow,
                    IngestedBy = null
                };

                _db.XmlDocuments.Add(doc);

                // The event takes the new docId before the document is saved, so both rows go in
                // the single SaveChanges below.
                await InsertEventAsync(empresaId, docId, "INGEST_OK",
                    new
                    {
                        sha256 = shaShort,
                        tipo = meta.TipoComprobante,
                        serie = meta.Serie,
                        numero = meta.Numero,
                        cert_serial = sigResult.CertSerial,
                        fuente,
                        filename
                    }, ct).ConfigureAwait(false);

                // Document and event are written by one SaveChanges, which EF Core runs in one
                // transaction on relational providers.
                await _db.SaveChangesAsync(ct).ConfigureAwait(false);
                summary.Ingested++;
            }
            catch (Exception ex)
            {
                // The file was written before the insert; if the insert fails it is deleted so no
                // file is left without a row. A failed delete is ignored and the error still
                // counts. The unsaved rows are dropped so the next save on this context does
                // not retry them.
                try { File.Delete(fullDir); } catch { /* best effort */ }
                _db.ChangeTracker.Clear();
                summary.Errors++;
                _logger.LogError(ex,
                    "IngestSingleXmlAsync: INSERT falló, rollback fs OK. sha256={Sha}", shaShort);
            }
        }
        catch (Exception ex)
        {
            // Reached by hashing, lookup, reject-save or file-write failures; no file removal is
            // attempted here.
            summary.Errors++;
            _logger.LogError(ex,
                "IngestSingleXmlAsync: error general en {Filename}", originalFilename);
        }

        return summary.ToRecord();
    }


    // ─────────────── Per-ZIP ingest ───────────────

    private async Task IngestOneZipAsync(
        Guid empresaId,
        Guid cceJobId,
        string zipPath,
        string archiveRoot,
        MutableSummary summary,
        CancellationToken ct)
    {
        // ── 1. Extraer XML principal del ZIP ──────────────────────────────────

        byte[] xmlBytes;
        bool hasCdr;

        // Any extraction failure, including a missing XML entry, becomes a rejection keyed by the
        // ZIP name, since no payload exists to hash.
        try
        {
            (xmlBytes, hasCdr) = ExtractXmlFromZip(zipPath);
        }
        catch (Exception ex)
        {
            await InsertEventAsync(empresaId, null, "REJECT_INVALID_UBL", new
            {
                zip = Path.GetFileName(zipPath),
                reason = "extract_failed",
                message = ex.Message,
            }, ct).ConfigureAwait(false);
            // Saved at once so the next InsertEventAsync reads this event as the chain tip.
            await _db.SaveChangesAsync(ct).ConfigureAwait(false);
            summary.Rejected++;
            return;
        }

        // ── 2. Payload SHA-256 ─────────────────────────────────────────────────

        var sha256 = System.Security.Cryptography.SHA256.HashData(xmlBytes);
        var shaHex = Convert.ToHexString(sha256).ToLowerInvariant();
        var shaShort = shaHex[..16];

        // ── 3. Dedup — mismo payload SHA-256 en la misma empresa ───────────

        var existing = await _db.XmlDocuments
            .Where(x => x.EmpresaId == empresaId && x.Sha256Payload == sha256)
            .Select(x => (Guid?)x.Id)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        // Duplicates are detected per empresa only, so the same payload may still be archived for
        // another empresa.
        if (existing is not null)
        {
            await InsertEventAsync(empresaId, existing, "INGEST_DUPLICATE",
                new { sha256 = shaShort, duplicate_of = existing }, ct)
                .ConfigureAwait(false);
            await _db.SaveChangesAsync(ct).ConfigureAwait(false);
            summary.Duplicates++;
            return;
        }

        // ── 4. Verificación XMLDSig ─────────────────────────────────────────

        var sigResult = _verifier.Verify(xmlBytes);

        if (sigResult.Status != SignatureStatus.Valid)
        {
            // Same status-to-event mapping as the single-payload path: Malformed is recorded as
            // invalid UBL and any other status as an invalid signature.
            var evType = sigResult.Status switch
            {
                SignatureStatus.CertUntrusted => "REJECT_CERT_UNTRUSTED",
                SignatureStatus.Malformed => "REJECT_INVALID_UBL",
                _ => "REJECT_INVALID_SIGNATURE"
            };

            await InsertEventAsync(empresaId, null, evType, new
            {
                sha256 = shaShort,
                reason = sigResult.RejectReason ?? sigResult.Status.ToString(),
                cert_serial = sigResult.CertSerial,
                cert_issuer = sigResult.CertIssuer,
            }, ct).ConfigureAwait(false);

            await _db.SaveChangesAsync(ct).ConfigureAwait(false);
            summary.Rejected++;
            return;
        }

        // ── 5. Metadata UBL ─────────────────────────────────────────────────

        UblMetadata meta;
        // The ZIP path stores no fuente or filename in reject metadata, unlike the single-payload
        // path.
        try
        {
            meta = _parser.Parse(xmlBytes);
        }
        catch (UblMetadataException ex)
        {
            await InsertEventAsync(empresaId, null, "REJECT_INVALID_UBL", new
            {
                sha256 = shaShort,
                reason = "ubl_parse_failed",
                field = ex.Field,
                message = ex.Message,
            }, ct).ConfigureAwait(false);
            await _db.SaveChangesAsync(ct).ConfigureAwait(false);
            summary.Rejected++;
            return;
        }

        // ── 6. Filesystem: escritura del XML ────────────────────────────────

        var archivePath = BuildArchivePath(empresaId, meta.FechaEmision, shaHex);
        // Full file path despite the name; the row keeps only the relative part.
        var fullDir = Path.Combine(archiveRoot, archivePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullDir)!);
        await File.WriteAllBytesAsync(fullDir, xmlBytes, ct).ConfigureAwait(false);

        // ── 7. BD: XmlDocument + XmlEvent + SaveChanges atómico ──────────────

        var docId = Guid.NewGuid();

        try
        {
            // ZIP ingestion fixes Fuente to "CCE" and takes HasCdr from the ZIP contents instead
            // of setting it to false.
            var doc = new XmlDocument
            {
                Id = docId,
                EmpresaId = empresaId,
                CceJobId = cceJobId,
                Fuente = "CCE",
                Sha256Payload = sha256,
                FilesystemPath = archivePath,
                HasCdr = hasCdr,
                TipoComprobante = meta.TipoComprobante,
                Serie = meta.Serie,
                Numero = meta.Numero,
                FechaEmision = meta.FechaEmision,
                RucEmisor = meta.RucEmisor,
                RazonSocialEmisor = meta.RazonSocialEmisor,
                RucReceptor = meta.RucReceptor,
                DocumentoReceptor = meta.DocumentoReceptor,
                Moneda = meta.Moneda,
                MontoTotal = meta.MontoTotal,
                PayloadText = _textExtractor?.Extract(xmlBytes),
                SignatureStatus = "VALID",
                CertSerial = sigResult.CertSerial,
                CertIssuer = sigResult.CertIssuer,
                CertNotAfter = sigResult.CertNotAfter?.ToUniversalTime(),
                IngestedAt = DateTimeOffset.UtcNow,
                IngestedBy = null // Worker sistema
            };

            _db.XmlDocuments.Add(doc);

            await InsertEventAsync(empresaId, docId, "INGEST_OK",
                new
                {
                    sha256 = shaShort,
                    tipo = meta.TipoComprobante,
                    serie = meta.Serie,
                    numero = meta.Numero,
                    cert_serial = sigResult.CertSerial,
                }, ct).ConfigureAwait(false);

            // A failure here leaves the staged document and event in the tracker, which the catch
            // below clears.
            await _db.SaveChangesAsync(ct).ConfigureAwait(false);
            summary.Ingested++;
        }
        catch (Exception ex)
        {
            // El filesystem ya escribió — rollback mínimo best-effort; las filas sin guardar se
            // descartan para que el próximo ZIP del lote no las reintente.
            try { File.Delete(fullDir); } catch { /* best effort */ }
            // Without this, the next ZIP's SaveChanges would retry the failed rows, and the chain
            // tip would not move past them.
            _db.ChangeTracker.Clear();
            summary.Errors++;
            _logger.LogError(ex,
                "Falló INSERT de xml_document — filesystem rollback OK. sha256={Sha}", shaShort);
        }
    }

    // ─────────────── Helpers ───────────────

    /// <summary>
    /// Busca el <c>.xml</c> no-CDR dentro del ZIP.
    /// Si encuentra un CDR como <c>R-*.zip</c> dentro del ZIP, marca hasCdr=true.
    /// </summary>
    private static (byte[] XmlBytes, bool HasCdr) ExtractXmlFromZip(string zipPath)
    {
        // Both the file stream and the archive are disposed when the method returns, after the
        // entry has been copied out.
        using var fs = File.OpenRead(zipPath);
        using var archive = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read);

        // Stays null unless some entry passes the XML test, which makes the throw below fire.
        System.IO.Compression.ZipArchiveEntry? xmlEntry = null;
        var hasCdr = false;

        foreach (var entry in archive.Entries)
        {
            // Entry.Name excludes folder parts, so nested entries are matched by their bare file
            // name.
            var name = entry.Name.ToLowerInvariant();
            // Any entry ending in .xml whose name neither contains "cdr" nor starts with the "r-"
            // of a SUNAT response is taken; if there are several, the last one listed wins. Names
            // are lowercased first, so the checks are case-insensitive.
            if (name.EndsWith(".xml", StringComparison.Ordinal) && !name.Contains("cdr", StringComparison.Ordinal)
                && !name.StartsWith("r-", StringComparison.Ordinal))
            {
                xmlEntry = entry;
            }
            else if (name.EndsWith(".cdr.zip", StringComparison.Ordinal)
                     || name.StartsWith("r-", StringComparison.Ordinal)
                     || name.Contains("cdr", StringComparison.Ordinal))
            {
                // Reached by any entry that failed the XML test and ends in ".cdr.zip", starts
                // with "r-" or contains "cdr"; for example "R-F001-1.zip" or "cdr.xml" set the
                // flag while "F001-1.xml" becomes the payload.
                hasCdr = true;
            }
        }

        // Also covers a ZIP holding only CDR-like entries; the caller records it as
        // extract_failed.
        if (xmlEntry is null)
            throw new InvalidDataException("ZIP no contiene .xml UBL");

        // The whole entry is read into memory because hashing, verifying and parsing each need the
        // full byte array.
        using var ms = new MemoryStream();
        using var stream = xmlEntry.Open();
        stream.CopyTo(ms);
        return (ms.ToArray(), hasCdr);
    }

    /// <summary>
    /// Ruta relativa dentro del archive root.
    /// Particiona por empresa → año → mes.
    /// </summary>
    private static string BuildArchivePath(Guid empresaId, DateOnly fecha, string shaHex)
    {
        // Joined with the platform separator; year is zero-padded to 4 digits and month to 2, so
        // month 3 gives "03" and folders sort in order.
        return Path.Combine(
            empresaId.ToString(),
            fecha.Year.ToString("D4"),
            fecha.Month.ToString("D2"),
            shaHex + ".xml");
    }

    /// <summary>
    /// Sources are tried in order: configuration key, then environment variable, then a
    /// Garbebex\archivo folder under the common application data folder; an empty value falls
    /// through to the next source.
    /// </summary>
    private string ResolveArchiveRoot()
    {
        // Config key: Garbebex:ArchivoDigital:Root
        // Fallback: env var o default %ProgramData%\Garbebex\archivo
        var fromConfig = _cfg["Garbebex:ArchivoDigital:Root"];
        if (!string.IsNullOrEmpty(fromConfig)) return fromConfig;

        var fromEnv = Environment.GetEnvironmentVariable("GARBEBEX_ARCHIVO_ROOT");
        if (!string.IsNullOrEmpty(fromEnv)) return fromEnv;

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Garbebex", "archivo");
    }

    /// <summary>
    /// Stages one event in the DbContext without saving it; the caller must call SaveChanges before
    /// staging another event for the same empresa, or both would chain to the same prev hash.
    /// </summary>
    private async Task InsertEventAsync(
        Guid empresaId,
        Guid? docId,
        string eventType,
        object metadata,
        CancellationToken ct)
    {
        // Hash-chain: prev_hash = SHA-256 del último evento de la empresa (o ceros)
        var prevHash = await GetLastEventHashAsync(empresaId, ct).ConfigureAwait(false);

        // One timestamp is used both in the hashed text and as CreatedAt, so the hash can be
        // recomputed from the stored row.
        var now = DateTimeOffset.UtcNow;
        // The serialized JSON is what is hashed and stored, so Metadata matches the hash input
        // byte for byte.
        var metaJson = JsonSerializer.Serialize(metadata);

        // curr = SHA-256(prev || type|empresa|doc|metadata|created_at_utc)
        var concat = $"{eventType}|{empresaId}|{docId}|{metaJson}|{now.UtcDateTime:O}";

        // A null docId interpolates as an empty field, so events without a document hash
        // "type|empresa||json|time".
        var input = Encoding.UTF8.GetBytes(concat);
        // The previous hash bytes come first, followed by the UTF-8 text, so each hash depends on
        // the whole earlier chain.
        byte[] combined = [.. prevHash.Concat(input)];

        var currHash = System.Security.Cryptography.SHA256.HashData(combined);

        // Only added to the change tracker; persistence happens in the caller's SaveChanges.
        _db.XmlEvents.Add(new XmlEvent
        {
            Id = Guid.NewGuid(),
            EmpresaId = empresaId,
            XmlDocumentId = docId,
            EventType = eventType,
            Metadata = metaJson,
            PrevHash = prevHash,
            CurrHash = currHash,
            CreatedAt = now
        });

        // Publica el evento (no-op si no hay publisher registrado)
        if (_publisher is not null)
            await _publisher.PublishAsync(empresaId, eventType, docId, metaJson, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the CurrHash of the newest saved event of the empresa; staged, unsaved events are
    /// not seen because the query goes to the database.
    /// </summary>
    private async Task<byte[]> GetLastEventHashAsync(Guid empresaId, CancellationToken ct)
    {
        // Id breaks ties when two events share a CreatedAt, so the same event is picked on each
        // call.
        var lastHash = await _db.XmlEvents
            .Where(e => e.EmpresaId == empresaId)
            .OrderByDescending(e => e.CreatedAt)
            .ThenByDescending(e => e.Id)
            .Select(e => e.CurrHash)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        // With no earlier event a zeroed 32-byte array, the length of a SHA-256 digest, seeds the
        // chain.
        return lastHash ?? new byte[32]; // ceros si no hay eventos previos
    }

    // ─────────────── Mutable counter helper ───────────────

    private sealed class MutableSummary
    {
        /// <summary>
        /// Counts units taken in: ZIP files for jobs, or 1 for a single payload.
        /// </summary>
        public int TotalZips;
        public int Ingested;
        public int Duplicates;
        public int Rejected;
        /// <summary>
        /// Failures not recorded as events, such as failed inserts or unexpected exceptions.
        /// </summary>
        public int Errors;

        /// <summary>
        /// Positional order must match the IngestSummary constructor: total, ingested, duplicates,
        /// rejected, errors.
        /// </summary>
        public IngestSummary ToRecord() => new(TotalZips, Ingested, Duplicates, Rejected, Errors);
    }
}
