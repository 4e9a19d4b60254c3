/*
 * Immutable request payload pairing a UsuarioSol with its ClaveSol value.
 */
namespace Garbebex.Desktop.Models.Api;

public sealed record StoreSolCredentialRequestDto(string UsuarioSol, string ClaveSol);
