using Garbebex.Auth.Vault.Exceptions;
using Garbebex.Domain.Services;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.Sire;

/// <summary>
/// Verifica la clave SOL guardada pidiendo a SUNAT un token SIRE nuevo (se invalida el cacheado,
/// que no prueba la clave actual). 401 de SUNAT = clave inválida; sin credencial o sin cliente API
/// = sin credencial; cualquier otro fallo deja el estado desconocido (SUNAT no disponible).
/// </summary>
public sealed class SolCredentialVerifier : ISolCredentialVerifier
{
    private readonly ISireTokenService _tokens;
    private readonly ILogger<SolCredentialVerifier> _logger;

    public SolCredentialVerifier(ISireTokenService tokens, ILogger<SolCredentialVerifier> logger)
    {
        _tokens = tokens;
        _logger = logger;
    }

    public async Task<ClaveVerificationResult> VerifyClaveAsync(Guid empresaId, CancellationToken ct)
    {
        await _tokens.InvalidateAsync(empresaId, ct).ConfigureAwait(false);
        try
        {
            await _tokens.GetTokenAsync(empresaId, ct).ConfigureAwait(false);
            return ClaveVerificationResult.Valida;
        }
        catch (SunatOAuth2Exception ex) when (ex.HttpStatus == 401)
        {
            return ClaveVerificationResult.ClaveInvalida;
        }
        catch (SolCredentialNotFoundException)
        {
            return ClaveVerificationResult.SinCredencial;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "sol_verify_unknown empresa={Empresa}", empresaId);
            return ClaveVerificationResult.SunatNoDisponible;
        }
    }
}
