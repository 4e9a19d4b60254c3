/*
 * Runs each repository against the real database through the app role and checks that writes read
 * back and that uniqueness and state rules hold. Each test makes its own users, empresas and RUCs
 * with unique values, so tests sharing the fixture's database do not collide. The scope set on the
 * context decides what a repository may see or write. Most steps run as an owner, vault unlock
 * challenges run as the system user, and the SOL credential read for vault use runs with no scope.
 */
using System.Security.Cryptography;
using Garbebex.Auth.Exceptions;
using Garbebex.Domain;
using Garbebex.Domain.Entities;
using Garbebex.Infrastructure.ArchivoDigital.DropFolder.Internal;
using Garbebex.Infrastructure.Persistence.Repositories;
using Garbebex.Infrastructure.Preliquidaciones;
using Garbebex.Infrastructure.Rules;
using Garbebex.Infrastructure.Sire;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garbebex.Infrastructure.Tests.Database;

/// <summary>Each repository a job uses, through the app role with the scope the program sets.</summary>
[Collection("db")]
public class RepositoryRoundTripTests
{
    /// <summary>
    /// System clock, because results are compared with DateTimeOffset.UtcNow taken inside the test.
    /// </summary>
    private static readonly TimeProvider Time = TimeProvider.System;
    /// <summary>
    /// Random bytes of the given length for binary columns such as nonces, salts, ciphertext, IVs
    /// and tags.
    /// </summary>
    private static byte[] Bytes(int n) => RandomNumberGenerator.GetBytes(n);

    [Fact]
    public async Task Users_sessions_devices_challenges_licenses_and_study_round_trip()
    {
        var now = DateTimeOffset.UtcNow;
        // The first user is created with no scope, since no owner exists yet to scope to.
        await using var db = await DbFixture.AppAsync(null);
        var users = new UserRepository(db, Time);
        var owner = await users.CreateAsync(new User { Email = $"Ana.{Guid.NewGuid():N}@Estudio.pe", Nombre = "Ana", Role = UserRole.OWNER, PasswordHash = "h" }, default);
        // The stored address is mixed case and the lookup uses the uppercased form, so email
        // lookup ignores case.
        Assert.Equal(UserRole.OWNER, (await users.FindByEmailAsync(owner.Email.ToUpperInvariant(), default))!.Role);
        Assert.True(await users.AnyOwnerExistsAsync(default));
        // A second user with the same email raises DuplicateEmailException rather than a raw
        // database error.
        await Assert.ThrowsAsync<DuplicateEmailException>(() => users.CreateAsync(new User { Email = owner.Email, Nombre = "Otra", Role = UserRole.ACCOUNTANT }, default));

        var sessions = new SessionRepository(db, Time);
        var session = await sessions.CreateAsync(new Session { UserId = owner.Id, DeviceKind = "desktop", ExpiresAt = now.AddMinutes(5), SessionTokenHash = "t" }, default);
        // The session starts with five minutes left. Sliding it by eight hours must move its
        // expiry beyond seven hours from now, which the later read checks.
        await sessions.SlideExpirationAsync(session.Id, TimeSpan.FromHours(8), default);
        // RevokeAllForUserAsync returns how many sessions it revoked; this owner has exactly one.
        Assert.Equal(1, await sessions.RevokeAllForUserAsync(owner.Id, default));
        var stored = (await sessions.FindByIdAsync(session.Id, default))!;
        // The revoked session can still be read, with both the new expiry and a revoke time set.
        Assert.True(stored.ExpiresAt > now.AddHours(7) && stored.RevokedAt is not null);

        var devices = new MobileDeviceRepository(db, Time);
        var device = new MobileDevice { UserId = owner.Id, PublicKey = "pk", Platform = "android", DeviceName = "Pixel" };
        await devices.CreateAsync(device, default);
        // The update matches on device and user together. The right user gets true and the token
        // is stored trimmed. A random user id gets false and changes nothing, as the read below
        // still returns the trimmed token.
        Assert.True(await devices.UpdatePushTokenAsync(device.Id, owner.Id, " fcm ", default));
        Assert.False(await devices.UpdatePushTokenAsync(device.Id, Guid.NewGuid(), "x", default));
        Assert.Equal("fcm", (await devices.FindByUserAndPublicKeyAsync(owner.Id, "pk", default))!.PushToken);

        var challenges = new AuthChallengeRepository(db, Time);
        var challenge = await challenges.CreateAsync(new AuthChallenge { UserId = owner.Id, Operation = "CERRAR_PERIODO", DetailJson = """{"periodo":"202603"}""", ExpiresAt = now.AddMinutes(5) }, default);
        // The challenge expires five minutes after now, so it is pending at now.
        Assert.Single(await challenges.ListPendingByUserAsync(owner.Id, now, default));
        Assert.True(await challenges.TryMarkApprovedAsync(challenge.Id, device.Id, "sig", now, default));
        // After approval, rejecting the same challenge returns false: a challenge leaves pending
        // only once.
        Assert.False(await challenges.TryMarkRejectedAsync(challenge.Id, device.Id, "sig", now, default));
        Assert.Empty(await challenges.ListPendingByUserAsync(owner.Id, now, default));

        // Vault unlock challenges are written from anonymous endpoints under the system scope.
        await using (var system = await DbFixture.AppAsync(SystemScopeHelper.SystemUserId))
        {
            var unlocks = new VaultUnlockChallengeRepository(system, Time);
            var unlock = await unlocks.CreateAsync(new VaultUnlockChallenge { DeviceId = device.Id, ChallengeNonce = Bytes(32), ExpiresAt = now.AddMinutes(2) }, default);
            // The status is changed on the returned entity and written back, then read again to
            // show the change was saved.
            unlock.Status = VaultUnlockChallenge.StatusVerified;
            await unlocks.UpdateStatusAsync(unlock, default);
            Assert.Equal(VaultUnlockChallenge.StatusVerified, (await unlocks.FindByIdAsync(unlock.Id, default))!.Status);
        }

        // licenses_select admits only an owner: the renewal runs as the owner's request.
        await db.WithUserScopeAsync(owner.Id, default);
        // Only after the owner scope is set on this context are licenses written and read.
        var licenses = new LicenseRepository(db, Time);
        await licenses.CreateAsync(new License { Jti = "jti-1", Jwt = "a.b.c", IssuedAt = now, ExpiresAt = now.AddYears(1) }, default);
        // Creating a second license marks the first as renewed and stores its Jti in the new one's
        // RenewedFromJti. GetActiveAsync then returns the newer license.
        var renewed = await licenses.CreateAsync(new License { Jti = "jti-2", Jwt = "d.e.f", IssuedAt = now, ExpiresAt = now.AddYears(1) }, default);
        Assert.Equal(("jti-1", "jti-2"), (renewed.RenewedFromJti, (await licenses.GetActiveAsync(default))!.Jti));
        Assert.Equal("renewed", (await licenses.FindByJtiAsync("jti-1", default))!.Status);

        var study = new StudyInfoRepository(db, Time);
        await study.CreateAsync(new StudyInfo { Nombre = "Estudio" }, default);
        // GetAsync takes no id and returns the updated name, so study info is read and updated as
        // a single record.
        await study.UpdateAsync(new StudyInfo { Nombre = "Estudio Contable", RucPrincipal = "20100000001" }, default);
        Assert.Equal("Estudio Contable", (await study.GetAsync(default))!.Nombre);
    }

    [Fact]
    public async Task Empresas_access_sol_credentials_and_vault_config_round_trip()
    {
        // Users and the RUC are made in their own contexts before this owner-scoped context opens.
        var owner = await DbFixture.NewUserAsync(UserRole.OWNER);
        var accountant = await DbFixture.NewUserAsync(UserRole.ACCOUNTANT);
        var ruc = DbFixture.NewRuc();
        await using var db = await DbFixture.AppAsync(owner);

        var empresas = new EmpresaRepository(db, Time);
        var empresa = await empresas.CreateAsync(new Empresa { OwnerUserId = owner, Ruc = ruc, RazonSocial = "Cliente SAC", RegimenTributario = "RMT", CoeficienteRenta = 0.0165m }, default);
        // Reads by RUC and by id both return the regime and the decimal coefficient exactly as
        // stored.
        Assert.Equal(("RMT", 0.0165m), ((await empresas.GetByRucAsync(ruc, default))!.RegimenTributario, (await empresas.GetByIdAsync(empresa.Id, default))!.CoeficienteRenta));
        // Reusing the RUC for a second empresa raises DuplicateRucException.
        await Assert.ThrowsAsync<DuplicateRucException>(() => empresas.CreateAsync(new Empresa { OwnerUserId = owner, Ruc = ruc, RazonSocial = "Otra" }, default));

        var access = new UserEmpresaAccessRepository(db, Time);
        // Access starts one minute in the past with no end, so it is active at once. After
        // RevokeAsync it no longer appears among the active grants.
        await access.GrantAsync(accountant, empresa.Id, UserRole.ACCOUNTANT, DateTimeOffset.UtcNow.AddMinutes(-1), null, default);
        Assert.Equal(UserRole.ACCOUNTANT, Assert.Single(await access.GetActiveAccessForUserAsync(accountant, default)).Role);
        await access.RevokeAsync(accountant, empresa.Id, default);
        Assert.Empty(await access.GetActiveAccessForUserAsync(accountant, default));

        var sol = new SolCredentialRepository(db, Time);
        SolCredential Credential(string usuario) => new() { EmpresaId = empresa.Id, Ruc = ruc, UsuarioSol = usuario, ClaveCifrada = Bytes(24), Iv = Bytes(12), AuthTag = Bytes(16) };
        await sol.UpsertAsync(Credential("USUARIO1"), default);
        // A second upsert for the same empresa replaces the usuario, as the read below returns
        // USUARIO2.
        await sol.UpsertAsync(Credential("USUARIO2"), default);
        var clientId = Guid.NewGuid();
        // API credentials are stored afterwards on the same empresa's credential; the anonymous
        // read checks that ClientId came through.
        await sol.UpdateApiCredentialsAsync(empresa.Id, clientId, Bytes(40), Bytes(12), Bytes(16), DateTimeOffset.UtcNow, default);
        Assert.Equal("USUARIO2", (await sol.GetActiveByEmpresaIdAsync(empresa.Id, default))!.UsuarioSol);
        // The scraper-facing routes read it with no user scope, through the SECURITY DEFINER function.
        await using (var anonymous = await DbFixture.AppAsync(null))
            Assert.Equal(clientId, (await new SolCredentialRepository(anonymous, Time).GetActiveByEmpresaIdForVaultUseAsync(empresa.Id, default))!.ClientId);

        var vault = new VaultConfigRepository(db, Time);
        await vault.UpsertAsync(new VaultConfig { KekSalt = Bytes(32) }, default);
        // The second upsert replaces the first, so the single config reports version 2.
        await vault.UpsertAsync(new VaultConfig { KekSalt = Bytes(32), KekVersion = 2 }, default);
        Assert.Equal(2, (await vault.GetAsync(default))!.KekVersion);
    }

    [Fact]
    public async Task Rce_and_rvie_records_round_trip_and_feed_the_igv_calculation()
    {
        // Owner and empresa come from the fixture helpers. The SIRE job, the import logs and the
        // records are then added straight to the context instead of through repositories.
        var owner = await DbFixture.NewUserAsync(UserRole.OWNER);
        var empresa = await DbFixture.NewEmpresaAsync(owner);
        var now = DateTimeOffset.UtcNow;
        var fecha = new DateTimeOffset(2026, 3, 10, 0, 0, 0, TimeSpan.Zero);
        await using var db = await DbFixture.AppAsync(owner);
        var job = new SireJob { Id = Guid.NewGuid(), EmpresaId = empresa, NumTicket = "T-1", CodLibro = "080000", PerTributario = "202603", CodProceso = "1", CreatedAt = now };
        var rceLog = new RceImportLog { Id = Guid.NewGuid(), EmpresaId = empresa, SireJobId = job.Id, PerTributario = "202603", RawSha256 = Bytes(32) };
        var rvieLog = new RvieImportLog { Id = Guid.NewGuid(), EmpresaId = empresa, SireJobId = job.Id, PerTributario = "202603", RawSha256 = Bytes(32) };
        // The logs point at the job and the records point at the logs, and all of them are saved
        // by the one SaveChangesAsync call.
        db.AddRange(job, rceLog, rvieLog);
        // The mappers turn the DTOs' string amounts into entity rows tied to this empresa and
        // import log.
        db.RceRecords.Add(RceRecordMapper.ToEntity(new ComprobanteEstandarDto { Periodo = "202603", FechaEmision = fecha, NumeroComprobante = "E001-7", RucEmisor = "20100000001",
            TipoComprobante = "01", Moneda = "PEN", BaseImponibleGravada = "500.00", Igv = "90.00", Total = "590.00" }, empresa, rceLog.Id, now));
        db.RvieRecords.Add(RvieRecordMapper.ToEntity(new ComprobanteVentaDto { Periodo = "202603", FechaEmision = fecha, NumeroComprobante = "F001-1",
            TipoComprobante = "01", Moneda = "PEN", BaseImponibleGravada = "1000.00", Igv = "180.00", Total = "1180.00" }, empresa, rvieLog.Id, now));
        await db.SaveChangesAsync();

        Assert.Equal(1, await new RceRecordRepository(db).CountByPeriodoAsync(empresa, "202603", default));
        Assert.Equal("F001-1", Assert.Single(await new RvieRecordRepository(db).GetByPeriodoAsync(empresa, "202603", 10, 0, default)).NumeroComprobante);
        // This calculator is built without a reader, and its result matches the rows just saved:
        // sales IGV 180 minus purchase IGV 90 gives 90 to pay.
        var igv = await new IgvCalculator(db, new RulesEngineService(NullLogger<RulesEngineService>.Instance)).CalcularAsync(empresa, new DateOnly(2026, 3, 1), default);
        Assert.Equal((180m, 90m, 90m), (igv.IgvVentas, igv.IgvCompras, igv.IgvAPagar));
    }
}
