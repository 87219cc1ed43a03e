namespace PelneNix.Core.Validation;

public sealed partial class ValidationException
{
    /// <summary>
    /// The exception message is the result's text; Result keeps the per-field detail for the
    /// caller.
    /// </summary>
    public ValidationException(ValidationResult result) : base(result.ToString()) => Result = result;
}

/// <summary>Codes for problems found when saving, beside the field checks' own.</summary>
public static class ValidationCodes
{
    public const string Duplicate = "Duplicate";
    public const string Self = "Self";
    public const string Department = "Department";
}
