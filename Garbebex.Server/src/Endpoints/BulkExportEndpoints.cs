/*
 * Packs a list of document records into a ZIP stream, one XML file per record read from disk under
 * a root folder, plus a CSV manifest describing every record. WriteAsync walks the records in
 * order, copies each existing file into its own entry and keeps a per-record status that goes into
 * the manifest row. The manifest is built in memory during the loop and written as the last entry,
 * so its rows cover files that were missing or failed to read. EscapeCsv formats each manifest
 * cell.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text;
using Garbebex.Domain;
using Garbebex.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Garbebex.Server.Endpoints;

/// <summary>Mapping de proyeccion denormalizado usado en export masivo.
/// Deliberadamente NO incluye Comprobante/Emisor entities para minimizar memoria.</summary>
public sealed record BulkExportDoc(
    Guid Id,
    string FilesystemPath,
    byte[] Sha256Payload,
    string TipoComprobante,
    string Serie,
    int Numero,
    DateOnly FechaEmision,
    string RucEmisor,
    string RazonSocialEmisor,
    string Moneda,
    decimal MontoTotal);

/// <summary>Helper que arma el ZIP de export masivo. Stream-based: CopyToAsync por archivo,
/// sin cargar los XML completos en memoria del server.</summary>
public static class BulkExportZipWriter
{
    public static async Task WriteAsync(
        Stream output,
        string archivoRoot,
        IReadOnlyList<BulkExportDoc> docs,
        CancellationToken ct)
    {
        // leaveOpen keeps the caller's stream usable after the archive is disposed; disposing the
        // archive at method exit writes the ZIP's closing directory into the stream.
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);

        var manifest = new StringBuilder();
        manifest.AppendLine("sha256_short,tipo,serie,numero,fecha,ruc_emisor,razon_social,moneda,monto,filename,status");

        foreach (var d in docs)
        {
            ct.ThrowIfCancellationRequested();
            var shaHex = Convert.ToHexString(d.Sha256Payload).ToLowerInvariant();
            // Needs at least 4 hash bytes to yield 8 hex chars; this runs outside the try, so a
            // shorter hash ends the whole export.
            var shaShort = shaHex[..8];
            var filename = $"{d.TipoComprobante}-{d.Serie}-{d.Numero}.xml";
            // Entries are named by the full hash while the manifest keeps the readable name,
            // linking each row to its XML.
            var entryPath = $"xmls/{shaHex}.xml";
            var status = "ok";

            try
            {
                var full = Path.Combine(archivoRoot, d.FilesystemPath);
                // A missing file gets no entry, only a manifest row with this status.
                if (!File.Exists(full))
                {
                    status = "read_failed:not_found";
                }
                else
                {
                    var entry = zip.CreateEntry(entryPath, CompressionLevel.Fastest);
                    // In Create mode only one entry may be open at a time, so both streams are
                    // disposed at the end of this block, before the next CreateEntry.
                    await using var entryStream = entry.Open();
                    await using var fileStream = File.OpenRead(full);
                    await fileStream.CopyToAsync(entryStream, ct).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                status = "read_failed:" + ex.GetType().Name;
            }

            manifest.Append(EscapeCsv(shaShort)).Append(',');
            manifest.Append(EscapeCsv(d.TipoComprobante)).Append(',');
            manifest.Append(EscapeCsv(d.Serie)).Append(',');
            manifest.Append(EscapeCsv(d.Numero.ToString(CultureInfo.InvariantCulture))).Append(',');
            manifest.Append(EscapeCsv(d.FechaEmision.ToString("yyyy-MM-dd"))).Append(',');
            manifest.Append(EscapeCsv(d.RucEmisor)).Append(',');
            manifest.Append(EscapeCsv(d.RazonSocialEmisor ?? string.Empty)).Append(',');
            manifest.Append(EscapeCsv(d.Moneda)).Append(',');
            manifest.Append(EscapeCsv(d.MontoTotal.ToString("F2", CultureInfo.InvariantCulture))).Append(',');
            manifest.Append(EscapeCsv(filename)).Append(',');
            manifest.AppendLine(EscapeCsv(status));
        }

        // Written after the loop because the rows need every file's final status.
        var manifestEntry = zip.CreateEntry("manifest.csv", CompressionLevel.Optimal);
        await using (var manifestStream = manifestEntry.Open())
        {
            // UTF-8 bytes with no byte-order mark.
            var bytes = Encoding.UTF8.GetBytes(manifest.ToString());
            await manifestStream.WriteAsync(bytes, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Null or empty gives an empty cell. "=X" becomes "'=X", and "a,b" becomes "\"a,b\"". Inner
    /// quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Evita que Excel interprete el valor como formula.
        var safe = value;
        if (safe[0] is '=' or '+' or '-' or '@')
            safe = "'" + safe;
        var needsQuotes = safe.Contains(',') || safe.Contains('"') || safe.Contains('\n') || safe.Contains('\r');
        return needsQuotes ? $"\"{safe.Replace("\"", "\"\"")}\"" : safe;
    }
}
