using PelneNix.Core;
using PelneNix.Core.Validation;
using PelneNix.Data;
using PelneNix.Data.Repositories;

namespace PelneNix.Services;

/// <summary>What the first-run setup asks for: the business, its administrator, and the employee ID prefix.</summary>
public sealed class SetupRequest
{
    public Business Business { get; set; } = new();
    public string AdminName { get; set; } = "";
    public string AdminUsername { get; set; } = "";
    public string AdminEmail { get; set; } = "";
    public string AdminPin { get; set; } = "";
    public string AdminConfirm { get; set; } = "";
    public string EmployeePrefix { get; set; } = "EMP";
}

/// <summary>First-run setup, and the seed data every database needs.</summary>
public sealed class SetupService(Database db, UserSession session, AuditService audit, AuthService auth, LeaveService leave,
    SettingsService settings, FileStore files, LicenceManager licence, IClock clock)
{
    public bool IsComplete => settings.SetupComplete;

    /// <summary>Roles, permissions and document types, added when missing.</summary>
    public void EnsureSeed()
    {
        using var s = db.Begin();
        RoleRepository.EnsureSeed(s);
        DocumentService.EnsureDefaultTypes(s);
        s.Commit();
    }

    public Business Business()
    {
        using var s = db.Open();
        return BusinessRepository.Get(s) ?? new Business();
    }

    public string? LogoFile()
    {
        var logo = Business().LogoPath;
        return files.Exists(logo) ? files.FullPath(logo) : null;
    }

    /// <summary>
    /// Saves the business and its administrator, the suggested leave types and the employee ID prefix, and starts the
    /// trial — all at once, after every detail has been checked together.
    /// </summary>
    public void Complete(SetupRequest r)
    {
        Validators.Business(r.Business)
            .Merge(Validators.UserDetails(r.AdminUsername, r.AdminName, Roles.Administrator, r.AdminEmail))
            .Merge(Validators.Secret(r.AdminPin, r.AdminConfirm))
            .ThrowIfInvalid();

        using var s = db.Begin();
        var now = clock.UtcNow;
        r.Business.CreatedAt = now;
        r.Business.UpdatedAt = now;
        BusinessRepository.Save(s, r.Business);
        auth.CreateUserCore(s, new User
        {
            Username = r.AdminUsername, DisplayName = r.AdminName, Email = r.AdminEmail, Role = Roles.Administrator,
        }, r.AdminPin);
        foreach (var type in LeaveService.SuggestedTypes()) leave.SaveTypeCore(type, s);
        SettingsRepository.Set(s, nameof(settings.EmployeePrefix), r.EmployeePrefix.Clean());
        licence.StartTrial(s);
        SettingsRepository.Set(s, nameof(settings.SetupComplete), "true");
        audit.Write(s, AuditActions.BusinessCreated, EntityTypes.Business, 1, $"PelneNix set up for {r.Business.Name}.");
        s.Commit();
    }
}
