using System;
using System.Collections.Generic;

namespace Garbebex.Auth.Vault.Exceptions;

/// <summary>El operation_name de un challenge SOL no está en la whitelist de SolOperation.</summary>
public sealed class UnknownSolOperationException : Exception
{
    public string OperationName { get; }
    public IReadOnlyCollection<string> AllowedOperations { get; }

    /// <summary>
    /// AllowedOperations is taken from SolOperation.All on each throw, so the error always lists
    /// the current whitelist.
    /// </summary>
    public UnknownSolOperationException(string operationName)
        : base($"Operación SOL desconocida: '{operationName}'.")
    {
        OperationName = operationName;
        AllowedOperations = SolOperation.All;
    }
}
