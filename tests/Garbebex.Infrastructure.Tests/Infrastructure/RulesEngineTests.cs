using Garbebex.Domain.Services;
using Garbebex.Infrastructure.Rules;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garbebex.Infrastructure.Tests.Infrastructure;

public class RulesEngineTests
{
    private static readonly Dictionary<string, string> Valid = new()
    {
        ["manifest.json"] = """{"schema_version":1,"rules_version":"2026.3.0"}""",
        ["igv.json"] = """{"tasa_general":18,"tasa_ley_31556_2026":10}""",
        ["retenciones.json"] = """{"igv":3}""",
        ["comprobantes.json"] = """{"tipos_validos":["01","03"]}""",
        ["renta.json"] = """{"uit_vigente":5500}""",
        ["vencimientos.json"] = """{"igv":"10"}""",
    };

    /// <summary>The valid set with one file replaced (or removed when content is null).</summary>
    private static string Folder(string? file = null, string? content = null)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var files = new Dictionary<string, string?>(Valid.ToDictionary(kv => kv.Key, kv => (string?)kv.Value));
        if (file is not null) files[file] = content;
        foreach (var (name, json) in files)
            if (json is not null) File.WriteAllText(Path.Combine(dir, name), json);
        return dir;
    }

    private static RulesEngineService Engine() => new(NullLogger<RulesEngineService>.Instance);

    [Fact]
    public async Task Accepted_set_is_published_with_every_file_under_its_prefix()
    {
        var engine = Engine();
        await engine.LoadInitialAsync(Directory.CreateTempSubdirectory().FullName, default);
        Assert.Null(engine.CurrentVersion);

        await engine.LoadInitialAsync(Folder(), default);

        Assert.Equal("2026.3.0", engine.CurrentVersion);
        Assert.Equal((18m, 10m, 3m, 5500m), (engine.GetRule("igv.tasa_general").AsDecimal, engine.GetRule("igv.tasa_ley_31556_2026").AsDecimal,
            engine.GetRule("retenciones.igv").AsDecimal, engine.GetRule("renta.uit_vigente").AsDecimal));
        Assert.Equal(["01", "03"], engine.GetRule("comprobantes.tipos_validos").AsStringList);
        Assert.Equal("10", engine.GetRule("vencimientos.igv").AsString);
        Assert.Equal(new RulesHealthSample(true, true, true, true), engine.RunHealthCheck());
    }

    [Theory]
    [InlineData("manifest.json", null, "falta manifest.json")]
    [InlineData("manifest.json", "{", "JSON malformado")]
    [InlineData("manifest.json", """{"rules_version":"x"}""", "clave entera 'schema_version'")]
    [InlineData("manifest.json", """{"schema_version":2,"rules_version":"x"}""", "schema_version 2 no soportado")]
    [InlineData("manifest.json", """{"schema_version":1}""", "clave de texto 'rules_version'")]
    [InlineData("igv.json", null, "falta igv.json")]
    [InlineData("igv.json", "[]", "igv.json debe ser un objeto")]
    [InlineData("igv.json", """{"over_5_porc":1}""", "clave numérica 'tasa_general'")]
    [InlineData("igv.json", """{"tasa_general":101}""", "'igv.tasa_general' = 101 fuera del rango")]
    [InlineData("igv.json", """{"tasa_general":18,"over_5_porc":"1"}""", "'over_5_porc' no es un número")]
    [InlineData("retenciones.json", null, "falta retenciones.json")]
    [InlineData("retenciones.json", "{}", "ninguna retención")]
    [InlineData("retenciones.json", """{"igv":"3"}""", "la retención 'igv' no es un número")]
    [InlineData("retenciones.json", """{"igv":-1}""", "'retenciones.igv' = -1 fuera del rango")]
    [InlineData("comprobantes.json", "{}", "no contiene el array 'tipos_validos'")]
    [InlineData("comprobantes.json", """{"tipos_validos":[1]}""", "elemento que no es string")]
    [InlineData("comprobantes.json", """{"tipos_validos":[]}""", "lista no vacía")]
    [InlineData("renta.json", """{"uit_vigente":"5500"}""", "renta.json: el campo 'uit_vigente' no es un número")]
    [InlineData("percepciones.json", """{"general":"2"}""", "percepciones.json: el campo 'general' no es un número")]
    [InlineData("vencimientos.json", """{"igv":10}""", "vencimientos.json: el campo 'igv' no es texto")]
    public async Task Each_invalid_file_rejects_the_whole_set_and_keeps_the_published_one(string file, string? content, string reason)
    {
        var engine = Engine();
        await engine.ReloadAsync(Folder(), default);

        var ex = await Record.ExceptionAsync(() => engine.ReloadAsync(Folder(file, content), default));

        Assert.Contains(reason, ex!.Message);
        Assert.Equal("2026.3.0", engine.CurrentVersion);
    }
}
