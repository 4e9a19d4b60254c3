using System;
using System.Collections.Generic;

namespace Garbebex.Auth.Vault.Tpm.Exceptions;

/// <summary>
/// El unseal del DEK falló porque los PCRs actuales del TPM no coinciden con la política con la
/// que se selló. Esto es lo normal cuando alguien reescribe el BIOS o cambia
/// secure boot — el servicio debe responder 401/503 para que el usuario descongele la bóveda
/// con su passphrase de recuperación, NO un opaco HRESULT.
/// </summary>
public sealed class PcrMismatchException : Exception
{
    /// <summary>PCRs que el blob requiere (índice → valor hex). Solo informativo para logs.</summary>
    public IReadOnlyDictionary<int, string> ExpectedPcrs { get; }

    /// <summary>PCRs que el TPM devolvió al consultar. Solo informativo para logs.</summary>
    public IReadOnlyDictionary<int, string> ActualPcrs { get; }

    /// <summary>
    /// Both dictionaries are for logging only; the message is fixed so the caller maps this type,
    /// not its text, to the recovery flow.
    /// </summary>
    public PcrMismatchException(IReadOnlyDictionary<int, string> expectedPcrs, IReadOnlyDictionary<int, string> actualPcrs)
        : base("Los PCRs del TPM cambiaron respecto a la política sellada — se requiere reseal.")
    {
        // Null inputs become empty dictionaries so loggers can enumerate them without null checks.
        ExpectedPcrs = expectedPcrs ?? new Dictionary<int, string>();
        ActualPcrs = actualPcrs ?? new Dictionary<int, string>();
    }
}
