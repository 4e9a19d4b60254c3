/*
 * Immutable pairing of a nonce string with a machine id string.
 */
namespace Garbebex.Auth.OAuth;

public sealed record OAuthStateRecord(string Nonce, string MachineId);
