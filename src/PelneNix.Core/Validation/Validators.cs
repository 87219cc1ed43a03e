/*
 * Checks business entities and form inputs, and returns every problem found instead of stopping at
 * the first. Each public method creates a new ValidationResult and runs a series of checks, and
 * each check adds a message and a short code against a field name. A field gets only one message
 * where its checks form an else-if chain. The private helpers wrap the shared Rules predicates, so
 * blank, length, email, phone and address checks behave the same everywhere. Rules that depend on
 * the clock take now or today as a parameter.
 */
using System.Text.RegularExpressions;

namespace PelneNix.Core.Validation;

/// <summary>
/// Validates PelneNix's business entities. One place for the rules, plain-English
/// messages, so the forms and any future API enforce the same thing.
/// </summary>
public static class Validators
{
    /// <summary>
    /// This adds the Required code when Rules.IsBlank reports the value as blank; the message is
    /// built from label, so the field key and the wording can differ.
    /// </summary>
    private static void Required(ValidationResult r, string field, string value, string label)
    {
        if (Rules.IsBlank(value)) r.Add(field, $"{label} is required.", "Required");
    }

    /// <summary>
    /// Length is measured on Rules.Clean(value), so anything Clean removes doesn't count. The limit
    /// is inclusive: exactly max characters passes.
    /// </summary>
    private static void MaxLength(ValidationResult r, string field, string value, int max, string label)
    {
        if (Rules.Clean(value).Length > max) r.Add(field, $"{label} must be {max} characters or fewer.", "TooLong");
    }

    private static void OptionalEmail(ValidationResult r, string field, string value)
    {
        if (!Rules.IsBlank(value) && !Rules.IsValidEmail(value))
            r.Add(field, "Enter a valid email address, like name@business.com.au.", "Email");
    }

    private static void OptionalPhone(ValidationResult r, string field, string value)
    {
        if (!Rules.IsBlank(value) && !Rules.IsValidPhone(value))
            r.Add(field, "Enter a valid Australian phone number, like 0412 345 678 or (07) 3123 4567.", "Phone");
    }

    /// <summary>
    /// The state is cleaned before it is looked up in AustralianStates.All. Both errors go against
    /// the fixed field names State and Postcode, whatever entity is being checked.
    /// </summary>
    private static void AddressRules(ValidationResult r, string state, string postcode)
    {
        if (!Rules.IsBlank(state) && !AustralianStates.All.Contains(Rules.Clean(state)))
            r.Add("State", "Choose an Australian state or territory.", "State");
        if (!Rules.IsBlank(postcode) && !Rules.IsValidPostcode(postcode))
            r.Add("Postcode", "Postcode must be four digits, like 4000.", "Postcode");
    }

    public static ValidationResult Business(Business b)
    {
        var r = new ValidationResult();
        Required(r, nameof(b.Name), b.Name, "Business name");
        MaxLength(r, nameof(b.Name), b.Name, 150, "Business name");
        if (!Rules.IsBlank(b.Abn) && !Rules.IsValidAbn(b.Abn))
            r.Add("Abn", "This ABN doesn't look right. An ABN has 11 digits and must pass the standard ABN check.", "Abn");
        Required(r, nameof(b.ContactName), b.ContactName, "Contact name");
        // Email is mandatory for a business, so it is checked here instead of through
        // OptionalEmail. A blank email gets only Required, and a malformed one gets only Email.
        Required(r, nameof(b.Email), b.Email, "Email");
        if (!Rules.IsBlank(b.Email) && !Rules.IsValidEmail(b.Email))
            r.Add("Email", "Enter a valid email address, like name@business.com.au.", "Email");
        OptionalPhone(r, nameof(b.Phone), b.Phone);
        AddressRules(r, b.State, b.Postcode);
        return r;
    }

    public static ValidationResult UserDetails(string username, string displayName, string role, string email = null)
    {
        var r = new ValidationResult();
        Required(r, "DisplayName", displayName, "Name");
        MaxLength(r, "DisplayName", displayName, 80, "Name");
        Required(r, "Username", username, "User name");
        // The length and space rules use the cleaned name, and an empty name skips the length rule
        // because Required covers it. For example, a 2-character name gets Length, and "jo smith"
        // gets Spaces unless the whole name is a valid email.
        var u = Rules.Clean(username);
        if (u.Length > 0 && (u.Length < 3 || u.Length > 60))
            r.Add("Username", "User name must be 3 to 60 characters.", "Length");
        if (u.Any(char.IsWhiteSpace) && !Rules.IsValidEmail(u))
            r.Add("Username", "User name can't contain spaces (an email address also works).", "Spaces");
        // A null role is compared as an empty string, so it fails the Roles.All lookup and gets
        // Required.
        if (!Roles.All.Contains(role ?? ""))
            r.Add("Role", "Choose a role.", "Required");
        OptionalEmail(r, "Email", email);
        return r;
    }

    /// <summary>
    /// A sign-in secret is a PIN or a password: 4 to 64 characters, not a single
    /// repeated character, and not a simple run of digits.
    /// </summary>
    public static ValidationResult Secret(string pin, string confirm, string field = "Pin", string confirmField = "Confirm")
    {
        // The else-if chain gives the secret at most one message, tested in this order: empty,
        // short, long, repeated character, then digit sequence. So 1111 is caught as repeated and
        // 4321 as a sequence. abcd passes, because the sequence test only runs on all-digit input.
        var r = new ValidationResult();
        var p = pin ?? "";
        if (p.Length == 0) r.Add(field, "PIN or password is required.", "Required");
        else if (p.Length < 4) r.Add(field, "Use at least 4 characters.", "Short");
        else if (p.Length > 64) r.Add(field, "Use 64 characters or fewer.", "Long");
        else if (p.Distinct().Count() == 1) r.Add(field, "Don't use the same character repeated (like 1111).", "Weak");
        else if (p.All(char.IsAsciiDigit) && IsSequence(p)) r.Add(field, "Don't use a simple sequence like 1234.", "Weak");
        if (confirm != null && p.Length > 0 && p != confirm)
            r.Add(confirmField, "The two entries don't match.", "Mismatch");
        // This check runs separately from the mismatch check, so a blank confirmation against a
        // non-empty secret can add two messages to confirmField. A null confirm skips both checks.
        if (confirm != null && Rules.IsBlank(confirm) && p.Length > 0)
            r.Add(confirmField, "Please confirm the PIN or password.", "Required");
        return r;
    }

    /// <summary>
    /// A Time Clock (kiosk) PIN is numeric: exactly four to six digits, never
    /// repeated or sequential.
    /// </summary>
    public static ValidationResult KioskPin(string pin, string confirm)
    {
        var r = new ValidationResult();
        var p = pin ?? "";
        // Format is checked before strength. A value with any non-digit, or with fewer than 4 or
        // more than 6 digits, gets Format. Only a well-formed PIN is tested for repeats and runs,
        // so 123456 gets Weak while 135790 passes.
        if (p.Length == 0)
        {
            r.Add("Pin", "Time Clock PIN is required.", "Required");
        }
        else if (!p.All(char.IsAsciiDigit) || p.Length < 4 || p.Length > 6)
        {
            r.Add("Pin", "The Time Clock PIN must be 4 to 6 digits.", "Format");
        }
        else if (p.Distinct().Count() == 1 || IsSequence(p))
        {
            r.Add("Pin", "Choose a PIN that's harder to guess (not 1111 or 1234).", "Weak");
        }
        if (confirm != null && p.Length > 0 && p != confirm)
            r.Add("Confirm", "The two PINs don't match.", "Mismatch");
        return r;
    }

    /// <returns>True when the digits run consecutively ascending or descending.</returns>
    private static bool IsSequence(string digits)
    {
        // Fewer than three characters never count as a run. Both callers have already required at
        // least four.
        if (digits.Length < 3) return false;
        var asc = true; var desc = true;
        for (var i = 1; i < digits.Length; i++)
        {
            // Steps are compared by character code, and the codes for 0 to 9 are consecutive. Each
            // flag starts true, and any step that breaks its pattern clears it. So 3456 stays
            // ascending, while 8901 fails both directions because 9 to 0 is not a step of one.
            if (digits[i] - digits[i - 1] != 1) asc = false;
            if (digits[i - 1] - digits[i] != 1) desc = false;
        }
        return asc || desc;
    }

    public static ValidationResult Employee(Employee e, DateTime today)
    {
        var r = new ValidationResult();
        Required(r, nameof(e.EmployeeNumber), e.EmployeeNumber, "Employee ID");
        MaxLength(r, nameof(e.EmployeeNumber), e.EmployeeNumber, 20, "Employee ID");
        Required(r, nameof(e.FirstName), e.FirstName, "First name");
        MaxLength(r, nameof(e.FirstName), e.FirstName, 60, "First name");
        Required(r, nameof(e.LastName), e.LastName, "Last name");
        MaxLength(r, nameof(e.LastName), e.LastName, 60, "Last name");
        MaxLength(r, nameof(e.PreferredName), e.PreferredName, 60, "Preferred name");
        Required(r, nameof(e.Position), e.Position, "Position");
        MaxLength(r, nameof(e.Position), e.Position, 80, "Position");

        // A null employment type or status becomes an empty string, fails the list lookup and gets
        // Required.
        if (!EmploymentTypes.All.Contains(e.EmploymentType ?? ""))
            r.Add("EmploymentType", "Employment type is required.", "Required");
        if (!EmployeeStatuses.All.Contains(e.Status ?? ""))
            r.Add(nameof(e.Status), "Status is required.", "Required");

        // default(DateTime), which is 1 January 0001, is treated as no start date entered.
        if (e.StartDate == default)
            r.Add(nameof(e.StartDate), "Start date is required.", "Required");
        // Dates are compared without their times, so an end date on the start day passes. The
        // check is skipped while no start date is set.
        if (e.EndDate is { } end && e.StartDate != default && end.Date < e.StartDate.Date)
            r.Add(nameof(e.EndDate), "End date can't be before the start date.", "DateOrder");
        if (e.DateOfBirth is { } dob)
        {
            // Only the first failing date-of-birth rule is reported: a future date first, then a
            // year before 1900, then a start date earlier than the birth date.
            if (dob.Date > today)
                r.Add(nameof(e.DateOfBirth), "Date of birth can't be in the future.", "Future");
            else if (dob.Year < 1900)
                r.Add(nameof(e.DateOfBirth), "Check the date of birth.", "Range");
            else if (e.StartDate != default && e.StartDate.Date < dob.Date)
                r.Add(nameof(e.StartDate), "Start date can't be before the date of birth.", "DateOrder");
        }
        // Employment Ended is matched as literal text, and that status makes the end date
        // required.
        if (e.Status == "Employment Ended" && e.EndDate == null)
            r.Add(nameof(e.EndDate), "Enter the date employment ended.", "Required");

        OptionalEmail(r, nameof(e.Email), e.Email);
        OptionalPhone(r, nameof(e.Phone), e.Phone);
        OptionalPhone(r, nameof(e.EmergencyContactPhone), e.EmergencyContactPhone);
        AddressRules(r, e.State, e.Postcode);

        if (e.DefaultHourlyRate is { } rate)
        {
            // The rate rules stop at the first failure. The precision rule compares the rate with
            // itself rounded to two places, so 38.505 fails, while 38.500 passes because decimal
            // equality ignores trailing zeros.
            if (rate < 0) r.Add(nameof(e.DefaultHourlyRate), "Hourly rate can't be negative.", "Negative");
            else if (rate > 10_000m) r.Add(nameof(e.DefaultHourlyRate), "Check the hourly rate.", "Range");
            else if (decimal.Round(rate, 2) != rate) r.Add(nameof(e.DefaultHourlyRate), "Use dollars and cents, like 38.50.", "Precision");
        }
        if (e.StandardDayMinutes < 0 || e.StandardDayMinutes > 24 * 60)
            r.Add(nameof(e.StandardDayMinutes), "Standard day must be between 0 and 24 hours.", "Range");

        MaxLength(r, nameof(e.Notes), e.Notes, 4000, "Notes");
        return r;
    }

    public static ValidationResult Department(string name)
    {
        var r = new ValidationResult();
        Required(r, "Name", name, "Department name");
        MaxLength(r, "Name", name, 60, "Department name");
        return r;
    }

    /// <summary>
    /// A manual clock entry: date plus both times, and a reason.
    /// </summary>
    public static ValidationResult ManualEntry(long? employeeId, DateTime? date, DateTime? clockIn,
        DateTime? clockOut, string reason, DateTime now)
    {
        var r = new ValidationResult();
        if (!employeeId.HasValue || employeeId.Value <= 0) r.Add("Employee", "Employee is required.", "Required");
        if (!date.HasValue) r.Add("Date", "Date is required.", "Required");
        if (!clockIn.HasValue) r.Add("ClockIn", "Clock in time is required.", "Required");
        if (!clockOut.HasValue) r.Add("ClockOut", "Clock out time is required.", "Required");
        if (clockIn.HasValue && clockOut.HasValue)
        {
            // Order is tested first, so a reversed pair never also gets TooLong. The hours shown
            // in the message come from integer division by 60, so any leftover minutes are dropped
            // from the text.
            if (clockOut.Value <= clockIn.Value)
                r.Add("ClockOut", "Clock out must be after clock in.", "TimeOrder");
            else if ((clockOut.Value - clockIn.Value).TotalMinutes > TimeCalculator.LongShiftMinutes)
                r.Add("ClockOut", $"A shift can't be longer than {TimeCalculator.LongShiftMinutes / 60} hours. Check the times.", "TooLong");
        }
        // Each time may run up to five minutes past now before it counts as in the future.
        if (clockIn.HasValue && clockIn.Value > now.AddMinutes(5))
            r.Add("ClockIn", "Clock in can't be in the future.", "Future");
        if (clockOut.HasValue && clockOut.Value > now.AddMinutes(5))
            r.Add("ClockOut", "Clock out can't be in the future.", "Future");
        Required(r, "Reason", reason, "Reason");
        MaxLength(r, "Reason", reason, 300, "Reason");
        return r;
    }

    public static ValidationResult Correction(string field, DateTime? corrected, string reason, DateTime now)
    {
        var r = new ValidationResult();
        if (!CorrectionFields.All.Contains(field ?? ""))
            r.Add("Field", "Choose what to correct.", "Required");
        // The same five-minute allowance past now applies here as for manual entries.
        if (!corrected.HasValue) r.Add("CorrectedValue", "Enter the correct date and time.", "Required");
        else if (corrected > now.AddMinutes(5)) r.Add("CorrectedValue", "The corrected time can't be in the future.", "Future");
        Required(r, "Reason", reason, "Correction reason");
        MaxLength(r, "Reason", reason, 300, "Correction reason");
        return r;
    }

    public static ValidationResult LeaveType(LeaveType t)
    {
        var r = new ValidationResult();
        Required(r, nameof(t.Name), t.Name, "Leave type name");
        MaxLength(r, nameof(t.Name), t.Name, 60, "Leave type name");
        MaxLength(r, nameof(t.ShortName), t.ShortName, 12, "Short name");
        // The colour must be # followed by exactly six hex digits in either case, so #1A2b3C
        // passes, while #FFF, a colour name or null fails.
        if (!Regex.IsMatch(t.Colour ?? "", "^#[0-9A-Fa-f]{6}$"))
            r.Add(nameof(t.Colour), "Choose a colour.", "Colour");
        if (t.AccrualPerHourWorked is { } rate)
        {
            // An accrual rate requires balance tracking. Only when tracking is on is the range
            // checked: the rate must be above 0 and at most 1, so 0.0769 passes and 0 fails.
            if (!t.IsBalanceTracked)
                r.Add(nameof(t.AccrualPerHourWorked), "Turn on balance tracking to use a configured accrual rule.", "NotTracked");
            else if (rate <= 0 || rate > 1)
                r.Add(nameof(t.AccrualPerHourWorked), "Enter a rate between 0 and 1 hour per hour worked (for example 0.0769).", "Range");
            // This check runs whether or not tracking is on, so an untracked type with no
            // employment types gets both messages.
            if (t.AccrualTypes.Count == 0)
                r.Add("AccrualEmploymentTypes", "Choose at least one employment type for the accrual rule.", "Required");
        }
        if (t.DisplayOrder < 0 || t.DisplayOrder > 10_000)
            r.Add(nameof(t.DisplayOrder), "Display order must be between 0 and 10,000.", "Range");
        return r;
    }

    public static ValidationResult LeaveRequest(LeaveRequest q, LeaveType type)
    {
        var r = new ValidationResult();
        if (q.EmployeeId <= 0) r.Add(nameof(q.EmployeeId), "Employee is required.", "Required");
        // A null type is reported as Required even when an id is given. The active check only runs
        // on a type that was found.
        if (q.LeaveTypeId <= 0 || type == null) r.Add(nameof(q.LeaveTypeId), "Leave type is required.", "Required");
        else if (!type.IsActive) r.Add(nameof(q.LeaveTypeId), "This leave type is no longer active.", "Inactive");
        if (q.StartDate == default) r.Add(nameof(q.StartDate), "Start date is required.", "Required");
        if (q.EndDate == default) r.Add(nameof(q.EndDate), "End date is required.", "Required");
        if (q.StartDate != default && q.EndDate != default && q.EndDate.Date < q.StartDate.Date)
            r.Add(nameof(q.EndDate), "End date can't be before the start date.", "DateOrder");
        // The span uses the full date-time difference, so exactly 366 days is allowed and anything
        // longer is not.
        if (q.StartDate != default && q.EndDate != default && (q.EndDate - q.StartDate).TotalDays > 366)
            r.Add(nameof(q.EndDate), "A single request can't be longer than a year.", "TooLong");

        if (q.IsPartialDay)
        {
            if (q.StartDate.Date != q.EndDate.Date)
                r.Add(nameof(q.EndDate), "A partial-day request must start and end on the same day.", "PartialDay");
            if (!q.StartTime.HasValue) r.Add(nameof(q.StartTime), "Start time is required for a partial day.", "Required");
            if (!q.EndTime.HasValue) r.Add(nameof(q.EndTime), "End time is required for a partial day.", "Required");
            if (q.StartTime.HasValue && q.EndTime.HasValue && q.EndTime.Value <= q.StartTime.Value)
                r.Add(nameof(q.EndTime), "End time must be after the start time.", "TimeOrder");
        }
        // The chain checks, in order: more than zero, at most 366 days of minutes, then no more
        // than the chosen span. The span is the minutes between the times for a valid partial day,
        // otherwise the whole days inclusive times 1440. For example, 3 to 5 March gives 3 × 1440
        // = 4320, and 09:00 to 12:30 gives 210.
        if (q.RequestedMinutes <= 0) r.Add(nameof(q.RequestedMinutes), "Requested hours must be more than zero.", "Required");
        else if (q.RequestedMinutes > 366 * 24 * 60) r.Add(nameof(q.RequestedMinutes), "Check the requested hours.", "Range");
        else if (q.StartDate != default && q.EndDate >= q.StartDate)
        {
            // Cannot request more than the calendar span allows.
            var max = q.IsPartialDay && q.StartTime.HasValue && q.EndTime.HasValue && q.EndTime > q.StartTime
                ? (int)(q.EndTime.Value - q.StartTime.Value).TotalMinutes
                : ((int)(q.EndDate.Date - q.StartDate.Date).TotalDays + 1) * 24 * 60;
            if (q.RequestedMinutes > max)
                r.Add(nameof(q.RequestedMinutes),
                    $"Requested hours can't be more than the {(q.IsPartialDay ? "times" : "dates")} chosen ({Formats.Hours(max)} h).", "Range");
        }
        // This rule only runs when the type was found, so it can't fire alongside a missing-type
        // message. The reason is optional and only length-limited.
        if (!string.IsNullOrEmpty(q.AttachmentPath) && type != null && !type.AttachmentAllowed)
            r.Add("Attachment", "This leave type doesn't accept attachments.", "Attachment");
        MaxLength(r, nameof(q.Reason), q.Reason, 1000, "Reason");
        return r;
    }

    public static ValidationResult LedgerAdjustment(long employeeId, long leaveTypeId, string type, int minutes,
        string reason, DateTime? date)
    {
        var r = new ValidationResult();
        if (employeeId <= 0) r.Add("Employee", "Employee is required.", "Required");
        if (leaveTypeId <= 0) r.Add("LeaveType", "Leave type is required.", "Required");
        if (!LedgerTypes.Manual.Contains(type ?? "")) r.Add("TransactionType", "Choose the kind of entry.", "Required");
        // Hours arrive as signed minutes. Zero is rejected, and the size limit of 5000 hours
        // (300,000 minutes) applies to either sign.
        if (minutes == 0) r.Add("Hours", "Enter the number of hours (use a minus sign to reduce the balance).", "Required");
        else if (Math.Abs(minutes) > 5000 * 60) r.Add("Hours", "Check the number of hours.", "Range");
        // Opening Balance and Imported Balance are matched as literal text, and neither may be
        // negative.
        if ((type == "Opening Balance" || type == "Imported Balance") && minutes < 0)
            r.Add("Hours", "An opening or imported balance can't be negative. Use an adjustment instead.", "Negative");
        if (!date.HasValue) r.Add("TransactionDate", "Date is required.", "Required");
        Required(r, "Reason", reason, "Reason");
        MaxLength(r, "Reason", reason, 300, "Reason");
        return r;
    }

    public static ValidationResult Document(long employeeId, long documentTypeId, string title, string filePath,
        DateTime? issue, DateTime? expiry, bool requireFile = true)
    {
        var r = new ValidationResult();
        if (employeeId <= 0) r.Add("Employee", "Employee is required.", "Required");
        if (documentTypeId <= 0) r.Add("DocumentType", "Document type is required.", "Required");
        Required(r, "Title", title, "Title");
        MaxLength(r, "Title", title, 120, "Title");
        // Callers can pass requireFile as false to accept a document that has no file path.
        if (requireFile && Rules.IsBlank(filePath))
            r.Add("File", "Choose the document file.", "Required");
        // The issue and expiry dates are both optional. This rule applies only when both are
        // given, and it compares dates without times, so an expiry on the issue date passes.
        if (issue.HasValue && expiry.HasValue && expiry.Value.Date < issue.Value.Date)
            r.Add("ExpiryDate", "Expiry date can't be before the issue date.", "DateOrder");
        return r;
    }
}
