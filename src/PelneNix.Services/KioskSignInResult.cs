using PelneNix.Core;
using PelneNix.Core.Validation;
using PelneNix.Data;
using PelneNix.Data.Repositories;

namespace PelneNix.Services;

/// <summary>Outcome of a kiosk check-in attempt.</summary>
/// <param name="Success">Whether the check-in went through.</param>
/// <param name="Message">The message to show.</param>
/// <param name="Employee">The employee who checked in, when one was identifiable.</param>
public sealed record KioskSignInResult(bool Success, string Message, Employee? Employee = null);
