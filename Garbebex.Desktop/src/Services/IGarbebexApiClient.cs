using Garbebex.Desktop.Models.Api;

namespace Garbebex.Desktop.Services;

/// <summary>
/// Named operations over the Garbebex Server HTTP API. Outcomes are returned as
/// <see cref="GarbebexApiResult{T}"/> rather than thrown.
/// </summary>
public interface IGarbebexApiClient
{
    /// <summary>Verifies a RUC.</summary>
    Task<GarbebexApiResult<SunatRucResponseDto>> VerifyRucAsync(string ruc, CancellationToken ct);

    /// <summary>Creates an empresa.</summary>
    Task<GarbebexApiResult<EmpresaCreateResponseDto>> CreateEmpresaAsync(EmpresaCreateRequestDto body, CancellationToken ct);

    /// <summary>Stores SOL credentials for an empresa; they are never returned.</summary>
    Task<GarbebexApiResult<Unit>> StoreSolAsync(Guid empresaId, StoreSolCredentialRequestDto body, CancellationToken ct);

    /// <summary>Bootstraps the empresa's API client.</summary>
    Task<GarbebexApiResult<BootstrapClienteApiResponseDto>> BootstrapClienteApiAsync(Guid empresaId, CancellationToken ct);

    /// <summary>Signs up the first owner.</summary>
    Task<GarbebexApiResult<SignupOwnerResponseDto>> SignupOwnerAsync(SignupOwnerRequestDto body, CancellationToken ct);

    /// <summary>Logs in.</summary>
    Task<GarbebexApiResult<LoginResponseDto>> LoginAsync(LoginRequestDto body, CancellationToken ct);

    /// <summary>Initializes the vault.</summary>
    Task<GarbebexApiResult<VaultInitResponseDto>> VaultInitAsync(VaultInitRequestDto body, CancellationToken ct);

    /// <summary>Unlocks the vault with a passphrase.</summary>
    Task<GarbebexApiResult<Unit>> VaultUnlockPassphraseAsync(VaultUnlockPassphraseRequestDto body, CancellationToken ct);

    /// <summary>Reads the server health.</summary>
    Task<GarbebexApiResult<HealthSnapshotDto>> GetHealthAsync(CancellationToken ct);

    /// <summary>Reads the licensing status.</summary>
    Task<GarbebexApiResult<LicensingStatusDto>> GetLicensingStatusAsync(CancellationToken ct);

    /// <summary>Requests a license issue.</summary>
    Task<GarbebexApiResult<LicensingStatusDto>> RequestLicenseIssueAsync(LicenseIssueRequestDto body, CancellationToken ct);

    /// <summary>Lists the tenant's own empresas.</summary>
    Task<GarbebexApiResult<EmpresaCreateResponseDto[]>> ListEmpresasAsync(CancellationToken ct);

    /// <summary>Lists the SIRE records of one empresa for a period and book.</summary>
    Task<GarbebexApiResult<SireListItemDto[]>> ListSireAsync(Guid empresaId, string periodo, string libro, CancellationToken ct);

    /// <summary>Lists the SIRE records of one empresa for a period and book, reporting progress.</summary>
    Task<GarbebexApiResult<SireListItemDto[]>> ListSireAsync(Guid empresaId, string periodo, string libro, IProgress<(int, int)> progress, CancellationToken ct);

    /// <summary>Starts a SIRE import; returns the queued job without waiting for it to finish —
    /// a caller that needs to wait polls <see cref="GetSireJobAsync"/>.</summary>
    Task<GarbebexApiResult<SireImportResponseDto>> ImportarSireAsync(Guid empresaId, SireImportRequestDto body, CancellationToken ct);

    /// <summary>Requests a SIRE refresh.</summary>
    Task<GarbebexApiResult<Unit>> RefreshSireAsync(Guid empresaId, CancellationToken ct);

    /// <summary>Reads the state of one SIRE job.</summary>
    Task<GarbebexApiResult<SireJobStatusDto>> GetSireJobAsync(Guid empresaId, Guid jobId, CancellationToken ct);

    /// <summary>Gets the mobile bind QR. Default impl: returns error (non-breaking for existing
    /// fakes / test doubles).</summary>
    public Task<GarbebexApiResult<MobileBindQrDto>> GetMobileBindQrAsync(CancellationToken ct)
        => Task.FromResult(GarbebexApiResult.Error<MobileBindQrDto>(
            GarbebexApiOutcome.ServerError, code: "not_supported_in_fake"));

    /// <summary>Sets the empresa's tax regime. Default impl: returns error (non-breaking for
    /// existing fakes / test doubles).</summary>
    public Task<GarbebexApiResult<EmpresaCreateResponseDto>> SetEmpresaRegimenAsync(Guid empresaId, string regimenTributario, CancellationToken ct)
        => Task.FromResult(GarbebexApiResult.Error<EmpresaCreateResponseDto>(
            GarbebexApiOutcome.ServerError, code: "not_supported_in_fake"));

    /// <summary>Sets the empresa's classification (rubro and region).
    /// Default impl: returns error (non-breaking for existing fakes / test doubles).</summary>
    public Task<GarbebexApiResult<EmpresaCreateResponseDto>> SetEmpresaClasificacionAsync(Guid empresaId, string rubro, string region, CancellationToken ct)
        => Task.FromResult(GarbebexApiResult.Error<EmpresaCreateResponseDto>(
            GarbebexApiOutcome.ServerError, code: "not_supported_in_fake"));

    /// <summary>Edits one field of a SIRE record. Default impl: returns error (non-breaking for
    /// existing fakes / test doubles).</summary>
    public Task<GarbebexApiResult<Unit>> PatchSireRecordAsync(Guid empresaId, Guid recordId, string field, string value, CancellationToken ct)
        => Task.FromResult(GarbebexApiResult.Error<Unit>(
            GarbebexApiOutcome.ServerError, code: "not_supported_in_fake"));
}
