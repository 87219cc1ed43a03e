/*
 * Lists the licence states, from trial through trial expiry to activation.
 */
namespace PelneNix.Services;

public enum LicenceState
{
    Trial,
    TrialEndingSoon,
    TrialExpired,
    Activated,
}
