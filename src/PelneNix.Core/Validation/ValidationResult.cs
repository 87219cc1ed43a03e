namespace PelneNix.Core.Validation;

public sealed record FieldError(string Field, string Message, string Code = "");

/// <summary>
/// Collects field-level problems so a form can report everything at once
/// instead of one error at a time.
/// </summary>
public sealed class ValidationResult
{
    private readonly List<FieldError> errors = new();
    private readonly List<FieldError> warnings = new();

    public IReadOnlyList<FieldError> Errors => errors;
    public IReadOnlyList<FieldError> Warnings => warnings;
    /// <summary>
    /// Warnings never make a result invalid; only errors count.
    /// </summary>
    public bool IsValid => errors.Count == 0;

    public ValidationResult Add(string field, string message, string code = "")
    {
        errors.Add(new FieldError(field, message, code));
        return this;
    }

    public ValidationResult Warn(string field, string message, string code = "")
    {
        warnings.Add(new FieldError(field, message, code));
        return this;
    }

    /// <summary>
    /// Gives the first error message for the field, or null if there is none. Warnings are not
    /// searched.
    /// </summary>
    public string? For(string field) => errors.FirstOrDefault(e => e.Field == field)?.Message;

    /// <summary>
    /// Only errors are checked. Errors added without a code match Has("").
    /// </summary>
    public bool Has(string code) => errors.Any(e => e.Code == code);

    /// <summary>
    /// Appends the other result's errors and warnings in order; the other result is not changed.
    /// </summary>
    public ValidationResult Merge(ValidationResult other)
    {
        errors.AddRange(other.errors);
        warnings.AddRange(other.warnings);
        return this;
    }

    public void ThrowIfInvalid()
    {
        if (!IsValid) throw new ValidationException(this);
    }

    /// <summary>
    /// Lists error messages only, one per line. The text is empty when the result is valid.
    /// </summary>
    public override string ToString() =>
        string.Join(Environment.NewLine, errors.Select(e => e.Message));
}

public sealed partial class ValidationException : Exception
{
    public ValidationResult Result { get; }
}

/// <summary>
/// Domain problems that are not about a single field - for example, an employee
/// code that is already in use, which only shows up when saving.
/// </summary>
public sealed class BusinessRuleException : Exception
{
    public BusinessRuleException(string message) : base(message) { }
}
