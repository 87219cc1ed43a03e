namespace PelneNix.Services;

/// <summary>Contents of a licence key.</summary>
public sealed record LicencePayload(
    string Email,
    string Name,
    string Edition,
    DateTime IssuedUtc,
    DateTime? ExpiresUtc,
    string? MachineId = null,   // bind the key to a specific machine (hardware ID)
    string? Product = null,
    string? KeyHint = null);

/// <summary>Result of validating a key.</summary>
public sealed record ActivationResult(bool Success, string Message, string? SignedToken = null);
