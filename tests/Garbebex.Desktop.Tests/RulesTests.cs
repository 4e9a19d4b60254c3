/*
 * Tests that need no server. They check that the client's password rules agree with the server's
 * PasswordPolicy, that SunatErrorParser splits SUNAT errors into code and message, and which
 * Spanish texts the Archivo and Preliquidación humanizers return for given outcomes and codes.
 */
using Garbebex.Auth.Validation;
using Garbebex.Desktop.Services;
using Garbebex.Desktop.ViewModels.Archivo;
using Garbebex.Desktop.ViewModels.Preliquidacion;

namespace Garbebex.Desktop.Tests;

public class RulesTests
{
    /// <summary>
    /// Each row is checked for agreement only: the client passes it exactly when
    /// PasswordPolicy.Validate returns null. The rows include non-ASCII letters.
    /// </summary>
    [Theory]
    [InlineData("Corto#1a")]
    [InlineData("sinmayuscula#2026")]
    [InlineData("SINMINUSCULA#2026")]
    [InlineData("SinDigitos#Nunca")]
    [InlineData("Abcdefghijk1")]
    [InlineData("ÑÚÉ#contable2026")]
    [InlineData("Contabilidad#2026")]
    public void Client_password_rules_accept_exactly_what_the_server_accepts(string password)
    {
        Assert.Equal(PasswordPolicy.Validate(password) is null, ClientPasswordPolicy.Evaluate(password).AllPassed);
    }

    [Fact]
    public void Password_rules_report_each_missing_requirement()
    {
        var rules = ClientPasswordPolicy.Evaluate("Abcdefghijk1");

        // "Abcdefghijk1" meets every rule except the symbol rule.
        Assert.Equal((true, true, true, true, false), (rules.HasMinLength, rules.HasUpper, rules.HasLower, rules.HasDigit, rules.HasSymbol));
        // A 257-character password holding upper, lower, digit and symbol must still fail
        // AllPassed.
        Assert.False(ClientPasswordPolicy.Evaluate(new string('a', 250) + "Bb1#Cc9").AllPassed);
    }

    /// <summary>
    /// Rows: a "code - message" reason splits at the dash. Any other reason becomes the message
    /// under code SUNAT. A null reason falls back to des. A blank reason with null des gives the
    /// default text.
    /// </summary>
    [Theory]
    [InlineData("1070 - El periodo no está habilitado", null, "1070", "El periodo no está habilitado")]
    [InlineData("session_expired", "Terminado con errores", "SUNAT", "session_expired")]
    [InlineData(null, "Terminado con errores", "SUNAT", "Terminado con errores")]
    [InlineData(" ", null, "SUNAT", "SUNAT rechazó la descarga.")]
    public void Sunat_error_parser_splits_code_and_message(string? reason, string? des, string codigo, string mensaje)
    {
        Assert.Equal((codigo, mensaje), SunatErrorParser.Parse(reason, des));
    }

    [Fact]
    public void Humanizers_tell_timeouts_and_closed_periods_apart()
    {
        // The same NetworkError outcome gives different texts for codes timeout and network_error.
        // A Conflict carrying periodo_cerrado differs from a bare Conflict.
        Assert.Equal("El servidor no respondió a tiempo. Reintentá.",
            HumanizeArchivoError.Map(GarbebexApiResult.Error<long>(GarbebexApiOutcome.NetworkError, "timeout")));
        Assert.Equal("No se pudo conectar con el servidor local.",
            HumanizeArchivoError.Map(GarbebexApiResult.Error<long>(GarbebexApiOutcome.NetworkError, "network_error")));
        Assert.Equal("Período cerrado — no se puede recalcular.",
            HumanizePreliquidacionError.Map(GarbebexApiResult.Error<int>(GarbebexApiOutcome.Conflict, "conflict", "periodo_cerrado")));
        Assert.Equal("Conflicto al calcular. Reintentá en unos segundos.",
            HumanizePreliquidacionError.Map(GarbebexApiResult.Error<int>(GarbebexApiOutcome.Conflict)));
    }
}
