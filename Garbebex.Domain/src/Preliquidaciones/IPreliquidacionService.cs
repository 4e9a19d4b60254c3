namespace Garbebex.Domain.Preliquidaciones;

/// <summary>
/// Servicio preliquidación — orquesta calculo IGV sobre data deduplicada (<see cref="IIgvCalculator"/>)
/// y persiste evento append-only en log con hash-chain (<see cref="Garbebex.Domain.Entities.PreliquidacionEvent"/>).
///
/// POST /{rucEmisor}/calcular persiste evento + snapshot; GET /comparar compara vs SUNAT.
/// </summary>
public interface IPreliquidacionService
{
    /// <summary>
    /// Calcula (o recalcula con <paramref name="force"/>=true) la preliquidación del mes fiscal.
    /// Emite evento append-only hash-chained y actualiza snapshot <c>preliquidacion</c>.
    /// </summary>
    Task<PreliquidacionCalculo> CalcularAsync(
        Guid empresaId,
        DateOnly periodo,
        Guid? userId,
        bool force,
        CancellationToken ct);

    /// <summary>Recupera snapshot persistido (no invoca recálculo).</summary>
    Task<Entities.Preliquidacion?> ObtenerAsync(Guid empresaId, DateOnly periodo, CancellationToken ct);

    /// <summary>Compara snapshot persistido vs SUNAT (requiere snapshot previo).</summary>
    Task<ComparacionSunat?> ObtenerComparacionAsync(Guid empresaId, DateOnly periodo, CancellationToken ct);

    /// <summary>Lista events del log (replay) ordenados por event_id, opcionalmente por periodo.</summary>
    Task<IReadOnlyList<Entities.PreliquidacionEvent>> ObtenerEventosAsync(
        Guid empresaId, DateOnly? periodo, CancellationToken ct);

    /// <summary>Verifica cadena hash global del log por empresa.</summary>
    Task<CadenaVerificacion> VerificarCadenaAsync(Guid empresaId, CancellationToken ct);
}
