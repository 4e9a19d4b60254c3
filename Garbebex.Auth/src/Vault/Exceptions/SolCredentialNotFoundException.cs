using System;

namespace Garbebex.Auth.Vault.Exceptions;

/// <summary>No hay credencial SOL activa para la empresa objetivo en el back_office cloud.</summary>
public sealed class SolCredentialNotFoundException : Exception
{
    public Guid EmpresaId { get; }
    /// <summary>
    /// EmpresaId is exposed so callers can build a not-found response for that company.
    /// </summary>
    public SolCredentialNotFoundException(Guid empresaId) : base($"No existe una credencial SOL activa para la empresa {empresaId}.")
        => EmpresaId = empresaId;
}
