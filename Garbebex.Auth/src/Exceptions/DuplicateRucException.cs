namespace Garbebex.Auth.Exceptions;

/// <summary>
/// Se tira cuando el caller intenta crear una <c>Company</c> cuyo RUC ya existe.
///
/// Implementa: spec §4.2.
///
/// El uniqueness está enforced en la DB con un índice único sobre <c>Ruc</c>
/// (ver <c>CompanyConfiguration.cs</c>). Como defensa adicional ante race
/// conditions, el repo atrapa <c>DbUpdateException</c> y tira esta excepción
/// tipada en vez de la cruda.
///
/// Este tipo está en Garbebex.Auth (no Garbebex.Domain) porque la cadena contiene el
/// RUC del caller y por tanto no pertenece al dominio puro.
/// </summary>
public sealed class DuplicateRucException : Exception
{
    /// <summary>
    /// Never null: a null RUC is stored as the empty string; the message still interpolates the raw
    /// argument.
    /// </summary>
    public string Ruc { get; }

    public DuplicateRucException(string ruc)
        : base($"Ya existe una empresa con RUC '{ruc}'.")
    {
        Ruc = ruc ?? string.Empty;
    }

    /// <summary>
    /// Use when wrapping the database failure from a concurrent insert, so the cause travels as the
    /// inner exception.
    /// </summary>
    public DuplicateRucException(string ruc, Exception innerException)
        : base($"Ya existe una empresa con RUC '{ruc}'.", innerException)
    {
        Ruc = ruc ?? string.Empty;
    }
}
