namespace Garbebex.Auth.Exceptions;

/// <summary>
/// Se tira cuando el caller intenta crear un <c>User</c> cuyo email ya existe.
///
/// Implementa: spec §4.2.
///
/// El uniqueness está enforced en la DB con un índice único case-insensitive
/// sobre <c>lower(email)</c> (ver <c>UserConfiguration.cs</c>). Como defensa
/// adicional ante race conditions, el repo loguea el duplicate y tira esta
/// excepción tipada en vez de la <c>DbUpdateException</c> cruda.
///
/// Este tipo está en Garbebex.Auth (no Garbebex.Domain) porque la cadena contiene el
/// email del usuario y por tanto no pertenece al dominio puro pre-auth.
/// </summary>
public sealed class DuplicateEmailException : Exception
{
    /// <summary>
    /// Never null: a null email given to either constructor is stored as the empty string, though
    /// the message text keeps whatever was passed.
    /// </summary>
    public string Email { get; }

    public DuplicateEmailException(string email)
        : base($"Ya existe un user con email '{email}'.")
    {
        Email = email ?? string.Empty;
    }

    /// <summary>
    /// Keeps the database exception as inner so the original cause stays visible to logging while
    /// callers catch the typed one.
    /// </summary>
    public DuplicateEmailException(string email, Exception innerException)
        : base($"Ya existe un user con email '{email}'.", innerException)
    {
        Email = email ?? string.Empty;
    }
}
