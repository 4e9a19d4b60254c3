namespace Garbebex.Infrastructure.Export;

/// <summary>
/// Abstracción para escribir un libro SIRE en Excel (xlsx) desde filas tipadas como texto.
///
/// <para>La <c>IAsyncEnumerable&lt;string[]&gt;</c> no materializa toda la tabla; el
/// implementor escribe las filas a medida que llegan.</para>
/// </summary>
public interface IXlsxStreamExporter
{
    /// <summary>
    /// Escribe un sheet del libro con encabezado + filas.
    /// </summary>
    /// <param name="output">Stream de salida (escritura-only; el caller lo abre para write).</param>
    /// <param name="sheetName">Nombre del sheet (max 31 chars según Excel).</param>
    /// <param name="header">Fila de encabezado (string per celda).</param>
    /// <param name="rows">Filas de datos.</param>
    /// <param name="ct">Token de cancelación.</param>
    /// <returns>Task completado al terminar la escritura.</returns>
    Task WriteAsync(
        Stream output,
        string sheetName,
        string[] header,
        IAsyncEnumerable<string[]> rows,
        CancellationToken ct);
}
