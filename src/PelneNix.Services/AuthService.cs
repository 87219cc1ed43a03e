using PelneNix.Core;
using PelneNix.Core.Validation;
using PelneNix.Data;
using PelneNix.Data.Repositories;

namespace PelneNix.Services;

/// <summary>Signing in and out, and the user accounts that may do so.</summary>
public sealed class AuthService(Database db, UserSession session, AuditService audit, SettingsService settings, IClock clock)
{
    /// <summary>Wrong PINs allowed in a row before the account is locked for a while.</summary>
    public const int MaxAttempts = 5;
    public static readonly TimeSpan Lockout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Only Hash is given this count, not Verify, so changing it affects PINs set from then on.
    /// </summary>
    private const int PinIterations = 100000;
    private const string WrongDetails = "The user name or PIN isn't right. Please try again.";

    public List<User> Users(bool includeInactive = false)
    {
        using var s = db.Open();
        return UserRepository.List(s, activeOnly: !includeInactive);
    }

    /// <summary>Signs a user in with their PIN or password, locking the account after repeated wrong tries.</summary>
    public User SignIn(string username, string pin)
    {
        using var s = db.Open();
        var user = UserRepository.ByUsername(s, username ?? "");
        // Unknown and inactive accounts get the same message as a wrong PIN, so the reply doesn't
        // show which names exist. The audit entry has no user id when the name matched nobody.
        if (user is null || !user.IsActive)
        {
            audit.Write(s, AuditActions.SignInFailed, EntityTypes.User, user?.Id, $"Sign-in failed for \"{username.Clean()}\".");
            throw new BusinessRuleException(WrongDetails);
        }
        // This is checked before the PIN, so during a lockout even the correct PIN is refused and
        // no attempt is recorded.
        if (user.LockoutUntilUtc is { } until && until > clock.UtcNow)
            throw new BusinessRuleException("Too many incorrect PINs. Please wait a few minutes and try again.");

        if (!PasswordHasher.Verify(pin ?? "", user.PinHash))
        {
            // This failure counts too. With 4 earlier failures on record, this fifth one sets the
            // lockout to now plus five minutes.
            DateTime? lockout = user.FailedAttempts + 1 >= MaxAttempts ? clock.UtcNow.Add(Lockout) : null;
            UserRepository.RecordLogin(s, user.Id, false, lockout, clock.UtcNow);
            audit.Write(s, AuditActions.SignInFailed, EntityTypes.User, user.Id,
                $"Incorrect PIN for {user.Username}." + (lockout is null ? "" : " Signing in is paused for this account."));
            // Only the attempt that sets the lockout gets the pause message. TotalMinutes
            // formatted as "0" prints 5.
            throw new BusinessRuleException(lockout is null ? WrongDetails
                : $"Too many incorrect PINs. Signing in is paused for {Lockout.TotalMinutes:0} minutes.");
        }

        UserRepository.RecordLogin(s, user.Id, true, null, clock.UtcNow);
        session.SignIn(user, RoleRepository.PermissionsFor(s, user.Role));
        audit.Write(s, AuditActions.SignIn, EntityTypes.User, user.Id, $"{user.DisplayName} signed in.");
        return user;
    }

    public void SignOut()
    {
        if (session.User is not { } user) return;
        audit.Write(AuditActions.SignOut, EntityTypes.User, user.Id, $"{user.DisplayName} signed out.");
        session.SignOut();
    }

    public User CreateUser(User user, string pin, string confirm)
    {
        session.Require(Permission.ManageUsers);
        Validators.UserDetails(user.Username, user.DisplayName, user.Role, user.Email)
            .Merge(Validators.Secret(pin, confirm)).ThrowIfInvalid();
        using var s = db.Begin();
        CreateUserCore(s, user, pin);
        s.Commit();
        return user;
    }

    /// <summary>Adds an account whose details were already checked, inside the caller's transaction.</summary>
    internal void CreateUserCore(DbSession s, User user, string pin)
    {
        user.Username = user.Username.Clean();
        user.DisplayName = user.DisplayName.Clean();
        user.Email = user.Email.Clean();
        // The lookup uses the cleaned name, which is the same form that gets stored.
        if (UserRepository.ByUsername(s, user.Username) is not null)
            throw new ValidationException(new ValidationResult().Add("Username", "That user name is already used.", ValidationCodes.Duplicate));
        user.PinHash = PasswordHasher.Hash(pin, PinIterations);
        user.CreatedAt = clock.UtcNow;
        user.Id = UserRepository.Insert(s, user);
        audit.Write(s, AuditActions.UserCreated, EntityTypes.User, user.Id, $"User {user.DisplayName} ({user.Username}) added as {user.Role}.");
    }

    /// <summary>Changes a PIN: your own, or anyone's with Manage Users.</summary>
    public void ChangePin(long userId, string pin, string confirm)
    {
        // Your own PIN needs no permission; anyone else's needs Manage Users.
        if (userId != session.UserId) session.Require(Permission.ManageUsers);
        Validators.Secret(pin, confirm).ThrowIfInvalid();
        using var s = db.Begin();
        var user = UserRepository.Get(s, userId) ?? throw new BusinessRuleException("That user no longer exists.");
        UserRepository.SetPin(s, userId, PasswordHasher.Hash(pin, PinIterations));
        audit.Write(s, AuditActions.PinChanged, EntityTypes.User, userId, $"PIN changed for {user.DisplayName}.");
        s.Commit();
    }

    /// <summary>Saves a user's name, email, role and whether the account is active. One active administrator always remains.</summary>
    public void UpdateUser(User user)
    {
        session.Require(Permission.ManageUsers);
        Validators.UserDetails(user.Username, user.DisplayName, user.Role, user.Email).ThrowIfInvalid();
        using var s = db.Begin();
        UserRepository.Update(s, user);
        // The count is taken after the update but before Commit, so a save that would leave no
        // active administrator throws and is never committed.
        if (UserRepository.CountActiveAdmins(s) == 0)
            throw new BusinessRuleException("PelneNix needs at least one active administrator.");
        audit.Write(s, AuditActions.UserUpdated, EntityTypes.User, user.Id,
            $"User {user.DisplayName} saved ({user.Role}, {(user.IsActive ? "active" : "inactive")}).");
        s.Commit();
    }

    /// <summary>Replaces what a role may do.</summary>
    public void SetPermissions(string role, IEnumerable<Permission> permissions)
    {
        session.Require(Permission.ManageUsers);
        // The list is built once, so the stored set and the audit text come from the same
        // enumeration.
        var granted = permissions.ToList();
        using var s = db.Begin();
        RoleRepository.SetPermissions(s, role, granted);
        audit.Write(s, AuditActions.PermissionsChanged, EntityTypes.User, null,
            $"{role} permissions set: {string.Join(", ", granted.Select(p => PermissionCatalog.Get(p).Title))}.");
        s.Commit();
        // This runs only after Commit, so the signed-in user's permissions change only once the
        // new set is saved.
        if (session.User?.Role == role) session.Refresh(granted);
    }
}
