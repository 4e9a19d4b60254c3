using System.Globalization;
using System.Text.Json;
using Garbebex.Auth.Rules.Exceptions;
using Garbebex.Domain.Services;
using Garbebex.Domain.Services.Rules;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.Rules;

/// <summary>
/// Implementación de <see cref="IRulesEngine"/> — motor de reglas en memoria de Garbebex-PE
/// (ADR-016 §2). Consumida por:
///
/// <list type="bullet">
///   <item><b>Snapshot inmutable + swap atómico</b>: <c>GetRule</c> lee la referencia
///   <c>current</c> sin bloqueo (un volatile read de una referencia publicada con Release);
///   <c>ReloadAsync</c> construye un <see cref="RuleSet"/> completamente nuevo y solo lo
///   publica tras validar el conjunto entero — o publica el de arranque — así un lector
///   concurrente ve el snapshot anterior o el nuevo, nunca una mezcla (es el contrato TCK-012).</item>
///   <item><b>Sin BD</b>: el motor lee los JSON de
///   <c>backend/Garbebex.Infrastructure/Rules/data/</c> tal cual, exactamente como hace
///   <c>RulesReloadService</c> para el tenant-scope (US-050 / CU-100, AUDITORIA_FINAL_RESUMEN_DETALLE_TENANT_SCOPE.md
///   P1). No se crea una tabla propia para las reglas core: el fallback de
///   <c>SecurityState.rulesVersion</c> ya tiene su propia columna y cubrirlo aquí duplicaría la
///   fuente de verdad.</item>
///   <item><b>Shape que acepta el catálogo curado</b>: <c>igv.json</c>
///   (<c>{"tasa_general": 18}</c> + <c>over_5_porc</c> plano), <c>retenciones.json</c>
///   (<c>{alias: porcentaje}</c>), <c>comprobantes.json</c>
///   (<c>{"tipos_validos": [...]}</c>). <c>renta.json</c>, <c>percepciones.json</c>,
///   <c>detracciones.json</c> y <c>vencimientos.json</c> tienen el mismo shape plano y se
///   leen con las mismas reglas de volcado si existen (ADR-016 §4 define la regla-envoltorio
///   PLAN/APPLY). <c>tipos_cambio.json</c>/<c>uit.json</c>/<c>ipc.json</c> no usan
///   el shape plano (viajan por su propia cadena de acceso, ADR-015/016) y no se cargan aquí.</item>
///   <item><b>Validación estricta del núcleo</b> (mensajes en español, igual que
///   <c>RulesReloadService.ParseAndValidate</c>): el JSON de versiones debe leerse (obligatorio
///   en un directorio con reglas), no debe declarar un <c>schema_version</c> no soportado, y
///   <c>igv.tasa_general</c> se exige dentro de 0-100 — un valor fuera de rango se rechaza
///   completo, nunca se recorta en silencio.</item>
/// </list>
///
/// Concurrencia y cancelación: una sola reconstrucción a la vez por instancia
/// (<see cref="_reloadGate"/>) para que <c>ReloadAsync</c> concurrente no intercale la escritura;
/// <c>GetRule</c> no la adquiere nunca (lectura libre de gate — el snapshot ya publicado es
/// inmutable). <c>ct</c> cancela la lectura en curso: el snapshot válido anterior se conserva
/// intacto (un <c>File.ReadAllText</c> a medias no llega a publicarse — ver
/// <see cref="LoadAndValidateAsync"/>).
/// </summary>
public sealed class RulesEngineService : IRulesEngine, IDisposable
{
    /// <summary>
    /// La versión máxima del shape del versionado de reglas que este motor comprende (alineada
    /// con <c>RulesReloadService.MaxSupportedSchemaVersion</c>).
    /// </summary>
    public const int MaxSupportedSchemaVersion = 1;

    private const string ManifestFileName = "manifest.json";

    /// <summary>Clave del IGV general en el <see cref="RuleSet"/> (ADR-016 §3).</summary>
    public const string IgvGeneralRateKey = "igv.tasa_general";

    /// <summary>Prefijo de las claves de retenciones/detracciones (ADR-016 §3).</summary>
    public const string RetentionKeyPrefix = "retenciones.";

    /// <summary>Clave de los tipos de comprobante válidos en el <see cref="RuleSet"/> (ADR-016 §3).</summary>
    public const string DocumentTypesKey = "comprobantes.tipos_validos";

    /// <summary>Prefijo de las claves de tasa de renta (<c>renta.json</c>, ADR-016 §4).</summary>
    public const string RentaKeyPrefix = "renta.";

    /// <summary>Prefijo de las claves de IGV general/over_5_porc (<c>igv.json</c>, ADR-016 §4).</summary>
    public const string IgvKeyPrefix = "igv.";

    /// <summary>Prefijo de las claves de tasa de percepción (<c>percepciones.json</c>, ADR-016 §4).</summary>
    public const string PercepcionesKeyPrefix = "percepciones.";

    /// <summary>Prefijo de las claves de tasa de detracción (<c>detracciones.json</c>, ADR-016 §4).</summary>
    public const string DetraccionesKeyPrefix = "detracciones.";

    /// <summary>Prefijo de las claves de vencimiento (<c>vencimientos.json</c>, ADR-016 §4).</summary>
    public const string VencimientosKeyPrefix = "vencimientos.";

    private readonly ILogger<RulesEngineService> _logger;
    private readonly TimeProvider _timeProvider;

    // La referencia queda publicada con Release (atomic write); leer fuera de un gate de
    // escritura usa Acquire — un lector concurrente nunca ve un objeto a medio construir.
    private volatile RuleSet? _current;
    private DateTimeOffset? _appliedAt;

    /// <summary>
    /// Crea el motor de reglas en memoria.
    /// </summary>
    /// <param name="logger">Logger para los mensajes operativos de reload / fallo.</param>
    /// <param name="timeProvider">Reloj inyectable para las marcas de tiempo del reload
    /// (por defecto <see cref="TimeProvider.System"/>).</param>
    public RulesEngineService(ILogger<RulesEngineService> logger, TimeProvider? timeProvider = null)
    {
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public string? CurrentVersion => _current?.RulesVersion;

    /// <inheritdoc />
    public DateTimeOffset? AppliedAt => _appliedAt;

    /// <inheritdoc />
    public RuleValue? GetRule(string ruleKey)
    {
        ArgumentNullException.ThrowIfNull(ruleKey);

        var snapshot = _current;
        return snapshot?.Get(ruleKey);
    }

    /// <inheritdoc />
    public async Task ReloadAsync(string rulesDirectory, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rulesDirectory);

        await _reloadGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Se construye y se valida todo el conjunto ANTES de publicar: un snapshot a medio
            // poblar nunca es visible. Si NOTHING de ahí se publica (ct cancelado / Rules/data/
            // borrado) el snapshot anterior queda intacto — criterio de aceptación.
            var ruleSet = await LoadAndValidateAsync(rulesDirectory, ct).ConfigureAwait(false);
            var previousVersion = _current?.RulesVersion;

            _current = ruleSet;
            _appliedAt = _timeProvider.GetUtcNow();

            _logger.LogInformation(
                "RulesEngine: reload OK — {Previous} -> {New} ({Count} reglas, schema {Schema})",
                previousVersion ?? "(ninguna)",
                ruleSet.RulesVersion,
                ruleSet.Count,
                ruleSet.SchemaVersion);
        }
        finally
        {
            _reloadGate.Release();
        }
    }

    /// <inheritdoc />
    public async Task ValidateAsync(string rulesDirectory, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rulesDirectory);

        // Comparte la misma lógica de carga y validación que ReloadAsync. NO publica: el
        // snapshot actual queda intacto (ADR-016 §5 — el engine arranca sin BD y su snapshot
        // inicial es de la CLI de arranque).
        _ = await LoadAndValidateAsync(rulesDirectory, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Snapshot inmutable actual — solo para el test xUnit del engine
    /// (TCK-012 confirma identidad por referencia con dos lectores concurrentes).
    /// </summary>
    internal RuleSet? ActiveRuleSetForTest => _current;

    /// <summary>
    /// Muestra puntual de salud del motor: IGV general en rango, retenciones en rango,
    /// tipos de comprobante no vacíos. Sin snapshot publicado todas las señales son
    /// <c>false</c>.
    /// </summary>
    public RulesHealthSample RunHealthCheck()
    {
        var snapshot = _current;
        if (snapshot is null)
        {
            return new RulesHealthSample(false, false, false, false);
        }

        return new RulesHealthSample(
            IsIgvRateValid(snapshot),
            AreRetentionRatesValid(snapshot),
            AreDocumentTypesValid(snapshot),
            true);
    }

    /// <inheritdoc />
    public async Task LoadInitialAsync(string rulesDirectory, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rulesDirectory);

        // ADR-016 §5 — sin drift v0/v1: el motor arranca sin BD y su versión es
        // knowable siempre. Si Rules/data/ falta o está sin manifest (despliegue parcial),
        // arrancar igual es preferible a no arrancar — el motor queda sin versión cargada y
        // GetRule lo notará. No se siembra aquí.
        if (!Directory.Exists(rulesDirectory) ||
            !File.Exists(Path.Combine(rulesDirectory, ManifestFileName)))
        {
            _logger.LogWarning(
                "RulesEngine: el directorio de reglas '{Dir}' no existe o no tiene manifest.json — el motor arranca SIN reglas (CurrentVersion=null). GetRule devolverá null hasta el primer reload exitoso.",
                rulesDirectory);
            return;
        }

        await ReloadAsync(rulesDirectory, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Carga el conjunto de reglas core desde <paramref name="rulesDirectory"/> y valida
    /// estrictamente: versión legible, <c>schema_version</c> soportado, archivos obligatorios
    /// presentes y rango de las reglas usadas por el cálculo (ADR-016 §3). Un JSON corrupto o un
    /// valor fuera de rango se rechaza completo — nunca se recorta en silencio.
    /// </summary>
    private static async Task<RuleSet> LoadAndValidateAsync(string rulesDirectory, CancellationToken ct)
    {
        if (!Directory.Exists(rulesDirectory))
        {
            throw new RulesValidationException($"el directorio de reglas '{rulesDirectory}' no existe");
        }

        var manifestPath = Path.Combine(rulesDirectory, ManifestFileName);
        if (!File.Exists(manifestPath))
        {
            throw new RulesValidationException($"falta {ManifestFileName} en '{rulesDirectory}'");
        }

        using var manifestDocument = await ReadJsonDocumentAsync(manifestPath, ct).ConfigureAwait(false);
        var root = manifestDocument.RootElement;

        var schemaVersion = ReadRequiredInt(root, "schema_version", ManifestFileName);
        if (schemaVersion > MaxSupportedSchemaVersion || schemaVersion < 1)
        {
            throw new UnsupportedRulesSchemaException(schemaVersion, MaxSupportedSchemaVersion);
        }

        var rulesVersion = ReadRequiredString(root, "rules_version", ManifestFileName);
        var generatedAt = ReadOptionalDateTimeOffset(root, "generated_at");

        var rules = new Dictionary<string, RuleValue>(StringComparer.Ordinal);

        // igv.json — tasa_general obligatoria + campos planos decimales (over_5_porc, ADR-016 §4).
        await ParseIgvFileAsync(rulesDirectory, rules, ct).ConfigureAwait(false);

        // retenciones.json — alias = porcentaje (never-hardcoded + centinela 100 %).
        await ParseRetencionesFileAsync(rulesDirectory, rules, ct).ConfigureAwait(false);

        // comprobantes.json — tipos_validos = lista ampliable.
        await ParseComprobantesFileAsync(rulesDirectory, rules, ct).ConfigureAwait(false);

        // renta.json — tasas planas decimales (ADR-016 §4) si existen.
        await ParseRentaFileAsync(rulesDirectory, rules, ct).ConfigureAwait(false);

        // percepciones.json / detracciones.json / vencimientos.json — shape plano decimal (ADR-016 §4).
        await ParseFlatNumericFileAsync(rulesDirectory, "percepciones.json", PercepcionesKeyPrefix, rules, ct).ConfigureAwait(false);
        await ParseFlatNumericFileAsync(rulesDirectory, "detracciones.json", DetraccionesKeyPrefix, rules, ct).ConfigureAwait(false);
        await ParseFlatTextFileAsync(rulesDirectory, "vencimientos.json", VencimientosKeyPrefix, rules, ct).ConfigureAwait(false);

        var ruleSet = new RuleSet(schemaVersion, rulesVersion, generatedAt, rules);

        ValidateCoreRanges(ruleSet);

        return ruleSet;
    }

    /// <summary>
    /// <c>igv.json</c> (raíz) — <c>tasa_general</c> obligatoria y cualquier campo plano con
    /// shape <c>{"campo": numero}</c> volcado a <see cref="IgvKeyPrefix"/>.
    /// </summary>
    private static async Task ParseIgvFileAsync(
        string rulesDirectory,
        Dictionary<string, RuleValue> rules,
        CancellationToken ct)
    {
        var path = RequireFile(rulesDirectory, "igv.json");
        using var document = await ReadJsonDocumentAsync(path, ct).ConfigureAwait(false);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new RulesValidationException("igv.json debe ser un objeto JSON plano { campo: numero }");
        }

        var generalRate = ReadRequiredDecimal(document.RootElement, "tasa_general", "igv.json");
        rules[IgvGeneralRateKey] = RuleValue.FromDecimal(generalRate);

        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (property.Name == "tasa_general")
            {
                continue;
            }

            if (property.Value.ValueKind != JsonValueKind.Number)
            {
                throw new RulesValidationException(
                    $"igv.json: el campo '{property.Name}' no es un número");
            }

            rules[IgvKeyPrefix + property.Name] = RuleValue.FromDecimal(property.Value.GetDecimal());
        }
    }

    /// <summary>
    /// <c>retenciones.json</c> — obligatorio; cada valor debe ser un número volcado a
    /// <see cref="RetentionKeyPrefix"/>{alias}. Un archivo vacío
    /// (<c>{}</c>) se rechaza: el catálogo curado mínimo exige al menos una retención.
    /// </summary>
    private static async Task ParseRetencionesFileAsync(
        string rulesDirectory,
        Dictionary<string, RuleValue> rules,
        CancellationToken ct)
    {
        var path = RequireFile(rulesDirectory, "retenciones.json");
        using var document = await ReadJsonDocumentAsync(path, ct).ConfigureAwait(false);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new RulesValidationException("retenciones.json debe ser un objeto JSON { codigo: porcentaje }");
        }

        var ruleCount = 0;
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.Number)
            {
                throw new RulesValidationException(
                    $"retenciones.json: la retención '{property.Name}' no es un número");
            }

            rules[RetentionKeyPrefix + property.Name] = RuleValue.FromDecimal(property.Value.GetDecimal());
            ruleCount++;
        }

        if (ruleCount == 0)
        {
            throw new RulesValidationException("retenciones.json no define ninguna retención");
        }
    }

    /// <summary>
    /// <c>comprobantes.json</c> — <c>tipos_validos</c> (array de strings), la lista
    /// ampliable sin código.
    /// </summary>
    private static async Task ParseComprobantesFileAsync(
        string rulesDirectory,
        Dictionary<string, RuleValue> rules,
        CancellationToken ct)
    {
        var path = RequireFile(rulesDirectory, "comprobantes.json");
        using var document = await ReadJsonDocumentAsync(path, ct).ConfigureAwait(false);

        if (!document.RootElement.TryGetProperty("tipos_validos", out var tipos) ||
            tipos.ValueKind != JsonValueKind.Array)
        {
            throw new RulesValidationException("comprobantes.json no contiene el array 'tipos_validos'");
        }

        var list = new List<string>();
        foreach (var element in tipos.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.String)
            {
                throw new RulesValidationException(
                    "comprobantes.json: 'tipos_validos' contiene un elemento que no es string");
            }

            list.Add(element.GetString()!);
        }

        rules[DocumentTypesKey] = RuleValue.FromStringList(list);
    }

    /// <summary>
    /// <c>renta.json</c> — opcional: si existe, cada campo debe ser numérico y se vuelca a
    /// <see cref="RentaKeyPrefix"/>. Si no existe, no es un error.
    /// </summary>
    private static async Task ParseRentaFileAsync(
        string rulesDirectory,
        Dictionary<string, RuleValue> rules,
        CancellationToken ct)
    {
        var path = Path.Combine(rulesDirectory, "renta.json");
        if (!File.Exists(path))
        {
            return;
        }

        using var document = await ReadJsonDocumentAsync(path, ct).ConfigureAwait(false);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new RulesValidationException("renta.json debe ser un objeto JSON plano { campo: numero }");
        }

        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.Number)
            {
                throw new RulesValidationException(
                    $"renta.json: el campo '{property.Name}' no es un número");
            }

            rules[RentaKeyPrefix + property.Name] = RuleValue.FromDecimal(property.Value.GetDecimal());
        }
    }

    /// <summary>
    /// Shape plano numérico compartido por <c>percepciones.json</c> y <c>detracciones.json</c>
    /// (ADR-016 §4): si existe, cada campo debe ser decimal y se vuelca al prefijo dado.
    /// </summary>
    private static async Task ParseFlatNumericFileAsync(
        string rulesDirectory,
        string fileName,
        string keyPrefix,
        Dictionary<string, RuleValue> rules,
        CancellationToken ct)
    {
        var path = Path.Combine(rulesDirectory, fileName);
        if (!File.Exists(path))
        {
            return;
        }

        using var document = await ReadJsonDocumentAsync(path, ct).ConfigureAwait(false);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new RulesValidationException($"{fileName} debe ser un objeto JSON plano {{ campo: numero }}");
        }

        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.Number)
            {
                throw new RulesValidationException($"{fileName}: el campo '{property.Name}' no es un número");
            }

            rules[keyPrefix + property.Name] = RuleValue.FromDecimal(property.Value.GetDecimal());
        }
    }

    /// <summary>
    /// Shape plano de texto de <c>vencimientos.json</c> (<c>{"igv": "10"}</c>, ADR-016 §4): si
    /// existe, cada campo debe ser string y se vuelca a <see cref="VencimientosKeyPrefix"/>.
    /// </summary>
    private static async Task ParseFlatTextFileAsync(
        string rulesDirectory,
        string fileName,
        string keyPrefix,
        Dictionary<string, RuleValue> rules,
        CancellationToken ct)
    {
        var path = Path.Combine(rulesDirectory, fileName);
        if (!File.Exists(path))
        {
            return;
        }

        using var document = await ReadJsonDocumentAsync(path, ct).ConfigureAwait(false);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new RulesValidationException($"{fileName} debe ser un objeto JSON plano {{ campo: \"texto\" }}");
        }

        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.String)
            {
                throw new RulesValidationException($"{fileName}: el campo '{property.Name}' no es texto");
            }

            rules[keyPrefix + property.Name] = RuleValue.FromString(property.Value.GetString()!);
        }
    }

    /// <summary>
    /// Validación de rango de las reglas core (ADR-016 §3): <c>igv.tasa_general</c> debe
    /// existir, ser decimal y estar dentro de 0-100. Cualquier retención presente debe ser un
    /// porcentaje 0-100 (nunca un factor 0-1). Los tipos de comprobante deben ser una lista
    /// no vacía.
    /// </summary>
    private static void ValidateCoreRanges(RuleSet ruleSet)
    {
        var igvRate = ruleSet.Get(IgvGeneralRateKey)
            ?? throw new RulesValidationException(
                $"falta la regla core '{IgvGeneralRateKey}'");

        if (igvRate.Kind != RuleValueKind.Number ||
            igvRate.AsDecimal < 0m || igvRate.AsDecimal > 100m)
        {
            throw new RulesValidationException(
                $"'{IgvGeneralRateKey}' = {DescribeValue(igvRate)} fuera del rango 0-100");
        }

        foreach (var key in ruleSet.Keys)
        {
            if (!key.StartsWith(RetentionKeyPrefix, StringComparison.Ordinal))
            {
                continue;
            }

            var retentionRate = ruleSet.Get(key)!;
            if (retentionRate.Kind != RuleValueKind.Number ||
                retentionRate.AsDecimal < 0m || retentionRate.AsDecimal > 100m)
            {
                throw new RulesValidationException(
                    $"'{key}' = {DescribeValue(retentionRate)} fuera del rango 0-100");
            }
        }

        var documentTypes = ruleSet.Get(DocumentTypesKey)
            ?? throw new RulesValidationException(
                $"falta la regla core '{DocumentTypesKey}'");

        if (documentTypes.Kind != RuleValueKind.StringList || documentTypes.AsStringList.Count == 0)
        {
            throw new RulesValidationException(
                $"'{DocumentTypesKey}' debe ser una lista no vacía de tipos de comprobante");
        }
    }

    /// <summary>
    /// <c>igv.tasa_general</c> existe, es decimal y está dentro de 0-100.
    /// </summary>
    private static bool IsIgvRateValid(RuleSet snapshot)
    {
        var igvRate = snapshot.Get(IgvGeneralRateKey);
        if (igvRate is null || igvRate.Kind != RuleValueKind.Number)
        {
            return false;
        }

        var rate = igvRate.AsDecimal;
        return rate >= 0m && rate <= 100m;
    }

    /// <summary>
    /// Hay al menos una retención y todas son porcentajes decimales dentro de 0-100.
    /// </summary>
    private static bool AreRetentionRatesValid(RuleSet snapshot)
    {
        var found = false;
        foreach (var key in snapshot.Keys)
        {
            if (!key.StartsWith(RetentionKeyPrefix, StringComparison.Ordinal))
            {
                continue;
            }

            var retentionRate = snapshot.Get(key)!;
            if (retentionRate.Kind != RuleValueKind.Number ||
                retentionRate.AsDecimal < 0m || retentionRate.AsDecimal > 100m)
            {
                return false;
            }

            found = true;
        }

        return found;
    }

    /// <summary>
    /// <c>comprobantes.tipos_validos</c> existe y es una lista no vacía.
    /// </summary>
    private static bool AreDocumentTypesValid(RuleSet snapshot)
    {
        var documentTypes = snapshot.Get(DocumentTypesKey);
        return documentTypes is not null &&
               documentTypes.Kind == RuleValueKind.StringList &&
               documentTypes.AsStringList.Count > 0;
    }

    /// <summary>
    /// Igual que <c>RulesReloadService.ParseAndValidate</c>: un <c>ReadAllTextAsync</c>
    /// cancelado a medio camino no llega a publicarse porque la carga entera va en memoria antes
    /// de tocar el snapshot — la tarjeta ADR-016 §2 exige la validación estricta del JSON, no
    /// el detalle de la implementación entera. El <c>JsonDocument</c> devuelto admite dispose
    /// (lo hace el llamador con <c>using</c>); no se usa para extraer datos después del dispose.
    /// </summary>
    private static async Task<JsonDocument> ReadJsonDocumentAsync(string path, CancellationToken ct)
    {
        string content;
        try
        {
            content = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new RulesValidationException(
                $"no se pudo leer '{Path.GetFileName(path)}': {ex.Message}", ex);
        }

        try
        {
            return JsonDocument.Parse(content, new JsonDocumentOptions { AllowTrailingCommas = JsonOptions.AllowTrailingCommas });
        }
        catch (JsonException ex)
        {
            throw new RulesValidationException(
                $"'{Path.GetFileName(path)}' contiene JSON malformado: {ex.Message}", ex);
        }
    }

    private static int ReadRequiredInt(JsonElement root, string property, string fileName)
    {
        if (!root.TryGetProperty(property, out var element) ||
            element.ValueKind != JsonValueKind.Number ||
            !element.TryGetInt32(out var value))
        {
            throw new RulesValidationException($"{fileName} no contiene la clave entera '{property}'");
        }

        return value;
    }

    private static decimal ReadRequiredDecimal(JsonElement root, string property, string fileName)
    {
        if (!root.TryGetProperty(property, out var element) || element.ValueKind != JsonValueKind.Number)
        {
            throw new RulesValidationException($"{fileName} no contiene la clave numérica '{property}'");
        }

        return element.GetDecimal();
    }

    private static string ReadRequiredString(JsonElement root, string property, string fileName)
    {
        if (!root.TryGetProperty(property, out var element) ||
            element.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(element.GetString()))
        {
            throw new RulesValidationException($"{fileName} no contiene la clave de texto '{property}'");
        }

        return element.GetString()!;
    }

    private static DateTimeOffset ReadOptionalDateTimeOffset(JsonElement root, string property)
    {
        return root.TryGetProperty(property, out var element) &&
               element.ValueKind == JsonValueKind.String &&
               element.TryGetDateTimeOffset(out var value)
            ? value
            : default;
    }

    private static string RequireFile(string rulesDirectory, string fileName)
    {
        var path = Path.Combine(rulesDirectory, fileName);
        if (!File.Exists(path))
        {
            throw new RulesValidationException($"falta {fileName} en '{rulesDirectory}'");
        }

        return path;
    }

    private static string DescribeValue(RuleValue value) => value.Kind switch
    {
        RuleValueKind.Number => value.AsDecimal.ToString(CultureInfo.InvariantCulture),
        RuleValueKind.Text => value.AsString!,
        RuleValueKind.StringList => $"[{value.AsStringList!.Count} items]",
        _ => "(desconocido)",
    };

    /// <summary>
    /// Libera el gate de concurrencia del motor. El ciclo de vida del host invoca
    /// <see cref="Dispose"/> al apagar cuando la instancia se registra como singleton.
    /// </summary>
    public void Dispose() => _reloadGate.Dispose();

    // Gate de concurrencia: un ReloadAsync a la vez por instancia, para que dos recargas
    // concurrentes no intercalen la escritura del snapshot.
    private readonly SemaphoreSlim _reloadGate = new(1, 1);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = false,
    };
}
