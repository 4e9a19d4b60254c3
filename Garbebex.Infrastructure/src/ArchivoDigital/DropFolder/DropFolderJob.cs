using Garbebex.Infrastructure.ArchivoDigital;

namespace Garbebex.Infrastructure.ArchivoDigital.DropFolder;

/// <summary>
/// Payload del job en RedisQueue — el Worker recibe este record desde
/// <c>garbebex:jobs:xml_ingest</c>. Spec: docs/specs/cce-import.md §1 (pipeline paso 1+).
///
/// <para>El publisher que encola estos jobs es <c>DropFolderFileWatcher</c> cuando
/// detecta un archivo nuevo. El source<i>Path</i> siempre apunta a
/// <c>FileShare.ReadWrite</c>-leíble (el Watcher ya respetó el grace + lock check).</para>
/// </summary>
/// <param name="EmpresaId">Empresa a la que se atribuyen los XML ingestados.</param>
/// <param name="InboxRoot">Carpeta raíz para ese tenant (``%PROGRAMDATA%/Garbebex/inbox/{empresa}/``)
/// — el Worker enqueue el source-file en el temp-dir y al terminar mueve a
/// <c>processed/</c> o <c>errors/</c> según el resultado.</param>
/// <param name="SourcePath">Ruta absoluta del archivo que disparó el evento
/// (<c>{inbox_root}/{YYYY-MM}/{filename}</c>).</param>
public sealed record DropFolderJob(Guid EmpresaId, string InboxRoot, string SourcePath);
