using System;

namespace Garbebex.Auth.Vault;

/// <summary>
/// Status del TPM que el frontend pinta en el chip del top bar (spec-menu-arquitectura-clean.md
/// §7.3). Estados: 'ready' (TPM disponible), 'passphrase' (vault passphrase-only, sin TPM),
/// 'unavailable' (TPM intentado sellar pero no disponible en runtime — error grave).
/// </summary>
public sealed record VaultTpmInfo(bool Available, string Status, string? ProviderName, DateTimeOffset? SealedAt = null);
