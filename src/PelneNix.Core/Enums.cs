/*
 * Defines fixed label sets for employment types, employee statuses, breaks, correction fields,
 * timesheet and leave states, ledger entry kinds, document categories and Australian state codes.
 * Most sets expose string constants plus an All array for pick lists, and one helper turns the
 * AttendanceState enum into display text.
 */
namespace PelneNix.Core;

// Human-readable, stable strings (stored as text).
public static class EmploymentTypes
{
    public const string FullTime = "Full-Time";
    public const string PartTime = "Part-Time";
    public const string Casual = "Casual";
    public const string FixedTerm = "Fixed-Term";
    public const string Other = "Other";
    /// <summary>
    /// All keeps the display order. Code compares these exact strings, so changing one stops it
    /// matching text saved under the old wording.
    /// </summary>
    public static readonly string[] All = { FullTime, PartTime, Casual, FixedTerm, Other };
}

public static class EmployeeStatuses
{
    public const string Active = "Active";
    public const string Inactive = "Inactive";
    /// <summary>
    /// The stored text differs from the member name, so compare against the constant rather than a
    /// literal "Ended".
    /// </summary>
    public const string Ended = "Employment Ended";
    public static readonly string[] All = { Active, Inactive, Ended };
}

public static class AttendanceStates
{
    /// <summary>
    /// Any value other than the three listed arms falls to the discard and reads "Not Clocked In".
    /// </summary>
    public static string Text(AttendanceState s) => s switch
    {
        AttendanceState.Working => "Working",
        AttendanceState.OnBreak => "On Break",
        AttendanceState.ClockedOut => "Clocked Out",
        _ => "Not Clocked In",
    };
}

public static class BreakTypes
{
    public const string Meal = "Meal break";
    public const string Rest = "Rest break";
    public const string Other = "Other break";
    public static readonly string[] All = { Meal, Rest, Other };
}

public static class CorrectionFields
{
    public const string ClockIn = "Clock In";
    public const string ClockOut = "Clock Out";
    public const string BreakStart = "Break Start";
    public const string BreakEnd = "Break End";
    public const string BreakAdded = "Break Added";
    public static readonly string[] All = { ClockIn, ClockOut, BreakStart, BreakEnd, BreakAdded };
}

public static class TimesheetStatuses
{
    public const string Draft = "Draft";
    public const string InProgress = "In Progress";
    public const string NeedsReview = "Needs Review";
    public const string Approved = "Approved";
    public const string Locked = "Locked";
    public static readonly string[] All = { Draft, InProgress, NeedsReview, Approved, Locked };
}

public static class LeaveStatuses
{
    /// <summary>
    /// "Draft" and "Approved" are the same strings used by TimesheetStatuses, so a status string
    /// alone doesn't say which kind of record it came from.
    /// </summary>
    public const string Draft = "Draft";
    public const string Pending = "Pending";
    public const string Approved = "Approved";
    public const string Declined = "Declined";
    public const string Cancelled = "Cancelled";
    public static readonly string[] All = { Draft, Pending, Approved, Declined, Cancelled };
}

public static class LedgerTypes
{
    public const string OpeningBalance = "Opening Balance";
    public const string ImportedBalance = "Imported Balance";
    public const string RecordedAccrual = "Recorded Accrual";
    public const string ApprovedLeave = "Approved Leave";
    public const string Adjustment = "Adjustment";
    public const string Reversal = "Reversal";
    public static readonly string[] All = { OpeningBalance, ImportedBalance, RecordedAccrual, ApprovedLeave, Adjustment, Reversal };
    /// <summary>
    /// RecordedAccrual, ApprovedLeave and Reversal are left out of Manual, so only the three listed
    /// kinds appear as hand-entry choices.
    /// </summary>
    public static readonly string[] Manual = { OpeningBalance, ImportedBalance, Adjustment };   // may be entered by hand
}

public static class DocumentCategories
{
    public const string Employment = "Employment Documents";
    public const string Certificates = "Certificates";
    public const string Training = "Training Records";
    public const string Licences = "Licence/Qualification Documents";
    public const string Administrative = "ID/Administrative Documents";
    public const string Other = "Other";
    public static readonly string[] All = { Employment, Certificates, Training, Licences, Administrative, Other };
    /// <summary>
    /// A subset of All that leaves out Employment, Administrative and Other.
    /// </summary>
    public static readonly string[] Qualifications = { Certificates, Training, Licences };
}

public static class AustralianStates
{
    /// <summary>
    /// State and territory codes in alphabetical order. There are no named constants, so callers
    /// use the literals.
    /// </summary>
    public static readonly string[] All = { "ACT", "NSW", "NT", "QLD", "SA", "TAS", "VIC", "WA" };
}
