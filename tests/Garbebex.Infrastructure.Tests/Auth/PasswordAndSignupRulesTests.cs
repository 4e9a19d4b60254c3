/*
 * Checks the messages of the password policy and the owner signup validator. The validator gathers
 * its errors into a map keyed by field name.
 */
using Garbebex.Auth.Models;
using Garbebex.Auth.Validation;

namespace Garbebex.Infrastructure.Tests.Auth;

public class PasswordAndSignupRulesTests
{
    /// <summary>
    /// Each case meets every earlier rule and breaks one, so the expected text comes from the first
    /// rule broken. The order tested is length, upper, lower, digit, then symbol.
    /// </summary>
    [Theory]
    [InlineData("Corto1!", "al menos 12")]
    [InlineData("abcdefghijk1!", "mayúscula")]
    [InlineData("ABCDEFGHIJK1!", "minúscula")]
    [InlineData("Abcdefghijkl!", "dígito")]
    [InlineData("Abcdefghijk1", "símbolo")]
    [InlineData("Ñandúesbueno1!", "mayúscula")] // non-ASCII letters meet no class rule
    public void Password_policy_names_the_first_rule_broken(string password, string expected)
        => Assert.Contains(expected, PasswordPolicy.Validate(password));

    [Fact]
    public void Password_policy_accepts_a_password_meeting_every_rule()
        => Assert.Null(PasswordPolicy.Validate("Contabilidad#2026"));

    [Fact]
    public void Signup_validation_reports_every_bad_field()
    {
        // Every field is bad at once, and a name of only a space counts as bad. The keys are
        // sorted ordinally before comparing, so the map's own order is not relied on. In the valid
        // request, spaces around the email are accepted.
        var errors = SignupOwnerValidator.Validate(new SignupOwnerRequest("no-es-email", "débil", " ", ""));
        Assert.Equal(new[] { "email", "nombre", "nombreEstudio", "password" }, errors.Keys.OrderBy(k => k, StringComparer.Ordinal));
        Assert.Empty(SignupOwnerValidator.Validate(new SignupOwnerRequest(" ana@estudio.pe ", "Contabilidad#2026", "Ana", "Estudio Ana")));
    }
}
