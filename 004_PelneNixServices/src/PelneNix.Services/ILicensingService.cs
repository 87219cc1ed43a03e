namespace PelneNix.Services;

public interface ILicensingService
{
    Task<ActivationResult> ActivateAsync(string email, string key, string machineId, CancellationToken cancellationToken = default);
}

public enum LicenceState
{
    Trial,
    TrialEndingSoon,
    TrialExpired,
    Activated,
}
