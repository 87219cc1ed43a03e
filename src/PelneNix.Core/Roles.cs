/*
 * Holds the three role names as stored text, plus a one-line description of each for display.
 */
namespace PelneNix.Core;

/// <summary>
/// Role names exactly as they are stored in the database.
/// </summary>
public static class Roles
{
    public const string Administrator = "Administrator";
    public const string Manager = "Manager";
    public const string Kiosk = "Employee/Kiosk";

    public static readonly string[] All = { Administrator, Manager, Kiosk };

    /// <summary>
    /// Matching is exact and case-sensitive, and an unknown role gets an empty description.
    /// </summary>
    public static string Describe(string role) => role switch
    {
        Administrator => "Full access to every screen and setting.",
        Manager => "Day-to-day operations. An administrator chooses exactly what managers can do (Settings › Users & Security).",
        Kiosk => "Time Clock only. Staff clock in and out with their own employee PIN.",
        _ => "",
    };
}
