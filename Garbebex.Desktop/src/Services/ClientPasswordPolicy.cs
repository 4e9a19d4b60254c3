namespace Garbebex.Desktop.Services;

/// <summary>Resultado regla por regla, para mostrar cada requisito en vivo.</summary>
public sealed record PasswordRules(bool HasMinLength, bool WithinMaxLength, bool HasUpper, bool HasLower, bool HasDigit, bool HasSymbol)
{
    public bool AllPassed => HasMinLength && WithinMaxLength && HasUpper && HasLower && HasDigit && HasSymbol;
}

/// <summary>
/// Las mismas reglas que <c>PasswordPolicy</c> del servidor (Garbebex.Auth): 12 a 256 caracteres,
/// mayúscula, minúscula y dígito ASCII, y un símbolo ASCII imprimible.
/// </summary>
public static class ClientPasswordPolicy
{
    public const int MinLength = 12;
    public const int MaxLength = 256;
    private const string SymbolChars = "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~";

    public static PasswordRules Evaluate(string? password)
    {
        var p = password ?? string.Empty;
        return new PasswordRules(
            HasMinLength: p.Length >= MinLength,
            WithinMaxLength: p.Length <= MaxLength,
            HasUpper: p.Any(c => c is >= 'A' and <= 'Z'),
            HasLower: p.Any(c => c is >= 'a' and <= 'z'),
            HasDigit: p.Any(c => c is >= '0' and <= '9'),
            HasSymbol: p.Any(c => SymbolChars.Contains(c)));
    }
}
