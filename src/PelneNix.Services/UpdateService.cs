namespace PelneNix.Services;

/// <summary>Checks for a newer version. Nothing calls it yet beyond its creation.</summary>
public sealed class UpdateService
{
    public UpdateService(AppLog log)
    {
    }
}
