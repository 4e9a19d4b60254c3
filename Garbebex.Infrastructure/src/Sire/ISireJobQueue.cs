namespace Garbebex.Infrastructure.Sire;

/// <summary>
/// Wrapper sobre las listas Redis para los dos lanes del SIRE Import Worker. La separación
/// evita que un import masivo deje a un job de alta prioridad atorado detrás.
///
/// <para>Tests: capturables via substitute, assert sobre el lane address.</para>
///
/// <para>Spec: ``docs/specs/sire-import-jobs.md §8 patron1 + §11 patron2 + §16.2``.</para>
/// </summary>
public interface ISireJobQueue
{
    /// <summary>
    /// Encola un import job en el lane <c>high-priority</c>.
    /// </summary>
    /// <param name="job">El job serializado.</param>
    /// <param name="ct">Token de cancelación.</param>
    Task EnqueueHighAsync(RceImportJob job, CancellationToken ct);

    /// <summary>
    /// Encola un import job en el lane <c>normal</c> — backlog default.
    /// </summary>
    /// <param name="job">El job serializado.</param>
    /// <param name="ct">Token de cancelación.</param>
    Task EnqueueNormalAsync(RceImportJob job, CancellationToken ct);
}
