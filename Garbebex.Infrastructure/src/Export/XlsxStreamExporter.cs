using ClosedXML.Excel;

namespace Garbebex.Infrastructure.Export;

/// <summary>
/// Exportacion XLSX a partir de filas asincronas: se escribe la cabecera, luego cada
/// fila, y el libro armado en memoria se copia al stream de salida.
/// </summary>
public sealed class XlsxStreamExporter : IXlsxStreamExporter
{
    public async Task WriteAsync(Stream output, string sheetName, string[] header, IAsyncEnumerable<string[]> rows, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(rows);

        // The entire workbook is held in memory until the end, so memory grows with the row count.
        using var workbook = new XLWorkbook();
        var ws = workbook.AddWorksheet(sheetName);

        // ClosedXML cells are 1-based. Row 1 holds the header and data starts at row 2.
        var rowIdx = 1;
        for (var c = 0; c < header.Length; c++)
        {
            ws.Cell(rowIdx, c + 1).Value = header[c];
        }
        rowIdx++;

        await foreach (var cells in rows.WithCancellation(ct).ConfigureAwait(false))
        {
            // Rows may be shorter or longer than the header; no width check is made.
            for (var c = 0; c < cells.Length; c++)
            {
                // SetValue with strings keeps each cell as text, and null cells become empty
                // strings.
                ws.Cell(rowIdx, c + 1).SetValue(cells[c] ?? string.Empty);
            }
            rowIdx++;
        }

        // The file is saved to a buffer first, so the output stream is only written once all rows
        // have succeeded.
        await using var buffer = new MemoryStream();
        workbook.SaveAs(buffer);
        buffer.Position = 0;
        await buffer.CopyToAsync(output, ct).ConfigureAwait(false);
    }
}
