using System.Security.Cryptography;
using System.Text.Json;
using PelneNix.Core;
using PelneNix.Data;
using PelneNix.Data.Repositories;

namespace PelneNix.Services;

/// <summary>
/// The trial and the licence. PelneNix is activated only while the token the licence server signed verifies against
/// the public key the program was given and names this computer; otherwise the 14-day trial runs from setup.
/// </summary>
public sealed class LicenceManager(Database db, SettingsService settings, AuditService audit, AppPaths paths, IClock clock, AppLog log,
    Func<string>? licencePublicKey, Func<string>? machineId)
{
    private string MachineId => machineId?.Invoke() ?? MachineIdentity.Id;

    public LicenceState State
    {
        get
        {
            using (var s = db.Open())
                if (Verify(LicenceRepository.Get(s).Token) is not null) return LicenceState.Activated;
            var days = TrialDaysRemaining;
            return days == 0 ? LicenceState.TrialExpired
                : days <= TrialCalculator.EndingSoonDays ? LicenceState.TrialEndingSoon
                : LicenceState.Trial;
        }
    }

    /// <summary>Adding and changing records stops when the trial has ended; reading never does.</summary>
    public bool CanEdit => State != LicenceState.TrialExpired;

    public int TrialDaysRemaining =>
        settings.TrialStartUtc is { } start
            ? TrialCalculator.DaysRemaining(start, clock.UtcNow)
            : settings.SetupComplete ? 0 : TrialCalculator.TrialDays;   // once set up, a trial start that went missing doesn't restart it

    /// <summary>Records the start of the trial, as part of the first-run setup.</summary>
    internal void StartTrial(DbSession s) => SettingsRepository.Set(s, nameof(settings.TrialStartUtc), clock.UtcNow.ToString("O"));

    /// <summary>Asks the licence service to activate this computer. A token is kept only when it verifies here.</summary>
    public async Task<ActivationResult> ActivateAsync(ILicensingService service, string email, string key, CancellationToken cancellationToken = default)
    {
        var result = await service.ActivateAsync(email, key, MachineId, cancellationToken);
        if (!result.Success) return result;
        if (Verify(result.SignedToken ?? "") is null)
        {
            log.Warn("licence.activate", "The activation token did not verify.");
            return new ActivationResult(false, "The activation couldn't be confirmed on this computer. Please contact support.");
        }

        using var s = db.Begin();
        var now = clock.UtcNow;
        LicenceRepository.Save(s, new LicenceCacheRow
        {
            Token = result.SignedToken!, Email = email.Trim(), KeyMasked = "****" + key.Trim()[^Math.Min(4, key.Trim().Length)..],
            ActivatedAt = now, LastVerifiedAt = now,
        });
        audit.Write(s, AuditActions.LicenceActivated, EntityTypes.Licence, null, $"PelneNix activated for {email.Trim()}.");
        s.Commit();
        return result;
    }

    /// <summary>The licence a token holds, when it is signed by the licence key's owner, unexpired and for this computer.</summary>
    private LicencePayload? Verify(string token)
    {
        var publicKey = licencePublicKey?.Invoke();
        var parts = token.Split('.');
        if (string.IsNullOrWhiteSpace(publicKey) || parts.Length != 2) return null;
        try
        {
            var body = Convert.FromBase64String(parts[0]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKey);
            if (!ecdsa.VerifyData(body, Convert.FromBase64String(parts[1]), HashAlgorithmName.SHA256)) return null;
            var licence = JsonSerializer.Deserialize<LicencePayload>(body);
            return licence is not null && licence.MachineId == MachineId && (licence.ExpiresUtc is not { } end || end > clock.UtcNow)
                ? licence : null;
        }
        catch (Exception x) when (x is FormatException or ArgumentException or CryptographicException or JsonException)
        {
            return null;
        }
    }
}
