/*
 * Holds a login account with its role, PIN hash, lockout fields and an optional link to an
 * employee. FirstName takes the first space-separated word, so Ann Lee gives Ann, and a blank or
 * all-space name comes back unchanged.
 */
namespace PelneNix.Core;

public sealed class User
{
    public long Id { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Role { get; set; } = "Manager";
    public string PinHash { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public int FailedAttempts { get; set; }
    public DateTime? LockoutUntilUtc { get; set; }
    public DateTime? LastLoginUtc { get; set; }
    public long? EmployeeId { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// First word of the display name, used when greeting the user.
    /// </summary>
    public string FirstName =>
        DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? DisplayName;

    public override string ToString() => DisplayName;
}
