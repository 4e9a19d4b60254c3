/*
 * A device's approve-or-deny answer to a 2FA challenge, with timestamp and signature.
 */
using System.Security.Cryptography;

namespace Garbebex.Auth.Models;

public sealed record Verify2FaRequest(
    Guid ChallengeId,
    Guid DeviceId,
    bool Aprobado,
    bool BiometriaUsada,
    DateTimeOffset Timestamp,
    string Signature);
