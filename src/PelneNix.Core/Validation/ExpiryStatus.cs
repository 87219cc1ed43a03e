/*
 * Text labels for a document's expiry band, running from Expired through the 7, 30, 60 and 90 day
 * warnings to Valid and No expiry.
 */
namespace PelneNix.Core;

/// <summary>
/// The expiry states of a document.
/// </summary>
public static class ExpiryStatuses
{
    public const string Expired = "Expired";
    public const string Next7 = "Expires within 7 days";
    public const string Next30 = "Expires within 30 days";
    public const string Next60 = "Expires within 60 days";
    public const string Next90 = "Expires within 90 days";
    public const string Valid = "Valid";
    public const string NoExpiry = "No expiry";
}
