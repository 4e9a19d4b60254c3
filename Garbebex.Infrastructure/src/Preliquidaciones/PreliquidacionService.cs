using System.Data;
using System.Globalization;
using System.Text.Json;
using Garbebex.Domain.Entities;
using Garbebex.Domain.Preliquidaciones;
using Garbebex.Domain.Services;
using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Garbebex.Infrastructure.Preliquidaciones;

/// <summary>
/// Preliquidador mensual (MVP): orquesta el cálculo <b>en línea</b> del IGV y el pago a
/// cuenta del Impuesto a la Renta, persiste la <b>foto</b> editable
/// (<see cref="Preliquidacion"/>) y emite el <b>evento inmutable</b> encadenado
/// (<see cref="PreliquidacionEvent"/>).
///
/// Transacción y orden (atómico):
///   1. calcula IGV + Renta + comparación con casillas (fuera de la escritura: si el
///      cálculo falla no se añade NADA);
///   2. upsert de Preliquidacion + PreliquidacionEvent y commit.
/// Si el upsert/evento falla → rollback: ni foto ni evento quedan escritos.
/// </summary>
public sealed class PreliquidacionService : IPreliquidacionService
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    private readonly GarbebexDbContext _db;
    private readonly IIgvCalculator _igv;
    private readonly IRentaCalculator _renta;
    private readonly IRulesEngine _rules;

    public PreliquidacionService(GarbebexDbContext db, IIgvCalculator igv, IRentaCalculator renta,
        IRulesEngine rules)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _igv = igv ?? throw new ArgumentNullException(nameof(igv));
        _renta = renta ?? throw new ArgumentNullException(nameof(renta));
        _rules = rules ?? throw new ArgumentNullException(nameof(rules));
    }

    public async Task<PreliquidacionCalculo> CalcularAsync(
        Guid empresaId, DateOnly periodo, Guid? userId, bool force, CancellationToken ct)
    {
        // 1) Cálculos en línea. Las observaciones provienen de los calculadores y de la
        //    comparación con las casillas SUNAT.
        var igv = await _igv.CalcularAsync(empresaId, periodo, ct).ConfigureAwait(false);
        var renta = await _renta.CalcularAsync(empresaId, periodo, ct).ConfigureAwait(false);
        var sunat = await CompararConSunatAsync(empresaId, periodo, igv, ct).ConfigureAwait(false);

        var observaciones = igv.Observaciones.Concat(renta.Observaciones).ToList();
        if (sunat.HayDatos) observaciones.AddRange(sunat.Observaciones);

        // Recordatorio de vencimiento desde los rules (VencimientoRuleKey). Lectura en
        // línea FUERA de la escritura: si el dato no está seedado simplemente no
        // se añade la observación (no aborta el cálculo).
        var vencimiento = await ResolverVencimientoAsync(empresaId, periodo, ct).ConfigureAwait(false);
        if (vencimiento is not null) observaciones.Add(vencimiento);

        // IGV's rules version wins; Renta's is used only when IGV reports none.
        var rulesVersion = igv.RulesVersionUsed ?? renta.RulesVersionUsed;
        // Truncated to microseconds because the same instant is hashed now and re-hashed later
        // from the stored CreatedAt; sub-microsecond ticks would not survive the round trip and
        // verification would fail.
        var ahora = PreliquidacionChainHasher.TruncateToMicros(DateTimeOffset.UtcNow);

        // 2) Persistencia atómica: upsert + evento en UNA transacción. Si algo falla antes
        //    del CommitAsync, la tx se descarta al cerrarse — ni foto ni evento.
        //    Serializable: two concurrent runs for the same company cannot both append onto
        //    the same last hash; one of them fails instead of forking the chain.
        await using IDbContextTransaction tx =
            await _db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct).ConfigureAwait(false);

        // Tracked query so the property changes below are saved as an update on a recalculation;
        // at most one snapshot per (empresa, período), otherwise SingleOrDefault throws.
        var snapshot = await _db.Preliquidaciones
            .SingleOrDefaultAsync(p => p.EmpresaId == empresaId && p.Periodo == periodo, ct)
            .ConfigureAwait(false);

        string eventType;
        if (snapshot is null)
        {
            snapshot = new Preliquidacion { Id = Guid.NewGuid(), EmpresaId = empresaId, Periodo = periodo };
            _db.Preliquidaciones.Add(snapshot);
            eventType = "CALCULADA";
        }
        else
        {
            eventType = "RECALCULADA";
        }

        snapshot.IgvCompras = igv.IgvCompras;
        snapshot.IgvVentas = igv.IgvVentas;
        // Crédito fiscal de esta corrida explícito en la foto.
        snapshot.CreditoFiscal = igv.CreditoFiscal;
        snapshot.Fuente = igv.Fuente;
        snapshot.RentaPagoACuenta = renta.PagoACuenta;
        snapshot.CoeficienteRenta = renta.CoeficienteUsado;
        snapshot.RegimenRenta = renta.RegimenAplicado;
        snapshot.RulesVersionUsed = rulesVersion;
        // Observations are stored as a JSON array; the event only records their count.
        snapshot.Observaciones = JsonSerializer.Serialize(observaciones, JsonOpts);
        snapshot.CalculadaAt = ahora;
        snapshot.CalculadaBy = userId;

        // Saved before the event so the snapshot row exists before the event that carries its Id;
        // both still commit or roll back together.
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);

        var evento = await AppendEventAsync(empresaId, snapshot, eventType, periodo, igv,
            renta, rulesVersion, observaciones.Count, userId, ahora, ct).ConfigureAwait(false);

        // Until this point nothing is visible; an exception in AppendEventAsync disposes tx
        // uncommitted, discarding snapshot and event.
        await tx.CommitAsync(ct).ConfigureAwait(false);

        return new PreliquidacionCalculo(snapshot, evento.Id, eventType);
    }

    /// <summary>
    /// Resuelve la observación informativa de vencimiento desde los <b>rules</b> (cronograma
    /// SUNAT mensual — <see cref="VencimientoRuleKey"/>) según el último dígito del RUC de la
    /// empresa. Si la clave no está seedada para el período, o la regla no es de tipo fecha,
    /// NO se añade observación — la preliquidación no falla.
    /// </summary>
    private async Task<Observacion?> ResolverVencimientoAsync(
        Guid empresaId, DateOnly periodo, CancellationToken ct)
    {
        var ruc = await _db.Empresas.AsNoTracking()
            .Where(e => e.Id == empresaId)
            .Select(e => e.Ruc)
            .SingleOrDefaultAsync(ct)
            .ConfigureAwait(false);

        var key = VencimientoRuleKey(periodo, ruc);
        if (key is null) return null;

        var rule = _rules.GetRule(key);
        if (rule is null || rule.Kind != RuleValueKind.Text) return null;

        return new Observacion(
            "VENCIMIENTO_DECLARACION",
            $"La declaración del período {periodo:yyyy-MM} vence el {rule.AsString} " +
                $"(RUC terminado en {ruc![^1]} — cronograma SUNAT).",
            "INFO");
    }

    /// <summary>
    /// Clave de regla del vencimiento SUNAT normal según el ÚLTIMO dígito del RUC (cronograma
    /// mensual): 0→"0", 1→"1", 2-3→"23", 4-5→"45", 6-7→"67", 8-9→"89"; null si el RUC
    /// no tiene un dígito final válido.
    /// </summary>
    internal static string? VencimientoRuleKey(DateOnly periodo, string? ruc)
    {
        if (string.IsNullOrEmpty(ruc)) return null;

        // Only the final character decides the group; a RUC ending in a non-digit gets no key, and
        // the caller then adds no reminder.
        var grupo = ruc[^1] switch
        {
            '0' => "0",
            '1' => "1",
            '2' or '3' => "23",
            '4' or '5' => "45",
            '6' or '7' => "67",
            '8' or '9' => "89",
            _ => null,
        };
        // Example: period 2024-03 and RUC ending in 5 give "vencimientos.p202403_45".
        return grupo is null ? null : $"vencimientos.p{periodo.ToString("yyyyMM", CultureInfo.InvariantCulture)}_{grupo}";
    }

    /// <summary>
    /// Compara el IGV calculado contra las casillas SUNAT importadas para
    /// <c>(empresa, período)</c>. Lectura en línea FUERA de la escritura.
    /// </summary>
    private async Task<ComparacionSunat> CompararConSunatAsync(
        Guid empresaId,
        DateOnly periodo,
        IgvCalculationResult igv,
        CancellationToken ct)
    {
        var snapshot = await _db.PreliquidacionCasillas
            .AsNoTracking()
            .Where(c => c.EmpresaId == empresaId && c.Periodo == periodo)
            .Select(c => new CasillaSunat(
                c.Seccion, c.Casilla, c.Registro, c.Propuesta, c.Declarado))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return CasillasComparador.Comparar(
            calculadoIgvVentas: igv.IgvVentas,
            calculadoIgvCompras: igv.IgvCompras,
            casillas: snapshot);
    }

    /// <summary>
    /// Crea el evento inmutable encadenado: metadata canónica, <c>PrevHash</c> = último
    /// <c>CurrHash</c> de la empresa (GENESIS si no hay) y <c>CurrHash</c> recomputado.
    /// </summary>
    private async Task<PreliquidacionEvent> AppendEventAsync(
        Guid empresaId, Preliquidacion snapshot, string eventType, DateOnly periodo,
        IgvCalculationResult igv, RentaCalculationResult renta, string? rulesVersion,
        int observacionesCount, Guid? userId, DateTimeOffset createdAt, CancellationToken ct)
    {
        // Amounts use "0.00" with invariant culture so the hashed text is stable across server
        // cultures; 12.5m becomes "12.50", never "12,50".
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["periodo"] = periodo.ToString("yyyy-MM", CultureInfo.InvariantCulture),
            ["igv_compras"] = igv.IgvCompras.ToString("0.00", CultureInfo.InvariantCulture),
            ["igv_ventas"] = igv.IgvVentas.ToString("0.00", CultureInfo.InvariantCulture),
            ["credito_fiscal"] = igv.CreditoFiscal.ToString("0.00", CultureInfo.InvariantCulture),
            ["renta_pago_a_cuenta"] = renta.PagoACuenta.ToString("0.00", CultureInfo.InvariantCulture),
            ["regimen_renta"] = renta.RegimenAplicado,
            ["rules_version"] = rulesVersion ?? string.Empty,
            ["observaciones"] = observacionesCount.ToString(CultureInfo.InvariantCulture),
        };
        var canonicalMeta = PreliquidacionChainHasher.CanonicalMetadata(metadata);

        // Read inside the open transaction so the new event links to the latest committed
        // CurrHash; the new event's hash depends on this value, so the read must precede
        // ComputeHash.
        var prevHash = await GetLastEventHashAsync(empresaId, ct).ConfigureAwait(false);
        var currHash = PreliquidacionChainHasher.ComputeHash(
            prevHash, eventType, empresaId, snapshot.Id, canonicalMeta, createdAt);

        var evento = new PreliquidacionEvent
        {
            Id = Guid.NewGuid(),
            EmpresaId = empresaId,
            PreliquidacionId = snapshot.Id,
            EventType = eventType,
            Metadata = JsonSerializer.Serialize(metadata, JsonOpts),
            PrevHash = prevHash,
            CurrHash = currHash,
            CreatedAt = createdAt,
            CreatedBy = userId,
        };
        _db.PreliquidacionEvents.Add(evento);
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        return evento;
    }

    /// <summary>
    /// <c>CurrHash</c> del evento MÁS RECIENTE de la empresa; sin eventos → GENESIS.
    /// </summary>
    private async Task<byte[]> GetLastEventHashAsync(Guid empresaId, CancellationToken ct)
    {
        // Order must match VerificarCadenaAsync (CreatedAt, then Id) so the "last" event here is
        // the one the verifier walks last; changing either ordering breaks the link check.
        var last = await _db.PreliquidacionEvents
            .Where(e => e.EmpresaId == empresaId)
            .OrderByDescending(e => e.CreatedAt)
            .ThenByDescending(e => e.Id)
            .Select(e => e.CurrHash)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        return last ?? PreliquidacionChainHasher.Genesis();
    }

    public async Task<Preliquidacion?> ObtenerAsync(Guid empresaId, DateOnly periodo, CancellationToken ct)
    {
        var snapshot = await _db.Preliquidaciones
            .AsNoTracking()
            .SingleOrDefaultAsync(p => p.EmpresaId == empresaId && p.Periodo == periodo, ct)
            .ConfigureAwait(false);
        return snapshot;
    }

    public async Task<ComparacionSunat> ObtenerComparacionAsync(
        Guid empresaId, DateOnly periodo, CancellationToken ct)
    {
        // Período sin preliquidación aún → comparación sin datos. Con preliquidación,
        // compara los montos guardados contra las casillas.
        var igv = await ObtenerAsync(empresaId, periodo, ct).ConfigureAwait(false);
        if (igv is null)
            return new ComparacionSunat(false, Array.Empty<ComparacionConcepto>(), Array.Empty<Observacion>());

        var casillas = await _db.PreliquidacionCasillas
            .AsNoTracking()
            .Where(c => c.EmpresaId == empresaId && c.Periodo == periodo)
            .Select(c => new CasillaSunat(
                c.Seccion, c.Casilla, c.Registro, c.Propuesta, c.Declarado))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return CasillasComparador.Comparar(
            calculadoIgvVentas: igv.IgvVentas,
            calculadoIgvCompras: igv.IgvCompras,
            casillas: casillas);
    }

    public async Task<IReadOnlyList<PreliquidacionEvent>> ObtenerEventosAsync(
        Guid empresaId, DateOnly? periodo, CancellationToken ct)
    {
        IQueryable<PreliquidacionEvent> query = _db.PreliquidacionEvents
            .AsNoTracking()
            .Where(e => e.EmpresaId == empresaId);

        if (periodo is { } p)
        {
            // Kept as an IQueryable so the filter runs as a subquery in the database, not as a
            // loaded list.
            var ids = _db.Preliquidaciones
                .Where(x => x.EmpresaId == empresaId && x.Periodo == p)
                .Select(x => x.Id);
            // Events without a PreliquidacionId never match a period filter and appear only in the
            // unfiltered list.
            query = query.Where(e => e.PreliquidacionId != null && ids.Contains(e.PreliquidacionId.Value));
        }

        return await query
            .OrderByDescending(e => e.CreatedAt)
            .ThenByDescending(e => e.Id)
            .ToListAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Verifies the whole chain of one company from GENESIS onward; returns the 1-based position
    /// and Id of the first broken event, or valid with the event count.
    /// </summary>
    public async Task<CadenaVerificacion> VerificarCadenaAsync(Guid empresaId, CancellationToken ct)
    {
        var eventos = await _db.PreliquidacionEvents
            .AsNoTracking()
            .Where(e => e.EmpresaId == empresaId)
            .OrderBy(e => e.CreatedAt).ThenBy(e => e.Id)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var expectedPrev = PreliquidacionChainHasher.Genesis();
        var index = 0;

        foreach (var e in eventos)
        {
            index++;

            // (1) enlace: prev_hash debe ser el curr_hash del anterior (GENESIS al inicio).
            if (!e.PrevHash.AsSpan().SequenceEqual(expectedPrev))
                return new CadenaVerificacion(false, index, e.Id);

            // (2) integridad: el curr_hash almacenado debe igualar el recomputado con los
            //     campos canónicos tal como quedaron guardados (Metadata JSONB canonizada).
            var recomputed = PreliquidacionChainHasher.ComputeHash(
                e.PrevHash, e.EventType, empresaId, e.PreliquidacionId,
                PreliquidacionChainHasher.CanonicalFromStoredJson(e.Metadata), e.CreatedAt);

            // Integrity check: detects edits to any hashed field of a stored event.
            if (!recomputed.AsSpan().SequenceEqual(e.CurrHash))
                return new CadenaVerificacion(false, index, e.Id);

            // The stored hash, already confirmed equal to the recomputed one, becomes the expected
            // PrevHash of the next event.
            expectedPrev = e.CurrHash;
        }

        // An empty chain is valid with index 0.
        return new CadenaVerificacion(true, index, null);
    }
}
