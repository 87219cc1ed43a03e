/*
 * Checks the core rules without a database: shift time arithmetic, employee field validation, CSV
 * quoting, leave-minute suggestions, and ABN and phone checks. Each test calls a static helper
 * directly with fixed dates and values and compares the exact result.
 */
using PelneNix.Core;
using PelneNix.Core.Validation;

namespace PelneNix.Tests;

public class RulesTests
{
    /// <summary>
    /// A Monday; the shift times below are built as offsets from midnight of this day.
    /// </summary>
    private static readonly DateTime Day = new(2025, 3, 10);

    [Fact]
    public void Shift_excludes_unpaid_breaks_only_and_rounds_to_nearest_quarter_hour()
    {
        var breaks = new[]
        {
            new BreakSpan(Day.AddHours(12), Day.AddHours(12.5), IsPaid: false),
            new BreakSpan(Day.AddHours(15), Day.AddHours(15).AddMinutes(10), IsPaid: true),
        };

        // The raw span from 08:53 to 17:02 is 489 minutes. Rounding to the nearest 15 moves 08:53
        // to 09:00 (7 minutes away, against 8 minutes to 08:45) and 17:02 to 17:00, giving 480.
        // Only the unpaid 30 minutes come off both totals; the paid 10 minutes stay in.
        var calc = TimeCalculator.Calculate(Day.AddHours(8).AddMinutes(53), Day.AddHours(17).AddMinutes(2), breaks, roundingMinutes: 15);

        Assert.Equal(489 - 30, calc.WorkedMinutes); // 08:53 to 17:02 less the unpaid break
        Assert.Equal(480 - 30, calc.RoundedWorkedMinutes); // 09:00 to 17:00
        Assert.Equal(30, calc.UnpaidBreakMinutes);
        Assert.Equal(10, calc.PaidBreakMinutes);
        Assert.Empty(calc.Issues);
    }

    [Theory]
    [InlineData(null, "Missing clock-out.")]
    [InlineData(8, "Clock-out is earlier than clock-in.")]
    public void Shift_without_a_usable_clock_out_has_no_worked_minutes(int? outHour, string issue)
    {
        // A null hour gives a shift with no clock-out, and 8 puts the clock-out an hour before the
        // 09:00 clock-in.
        var calc = TimeCalculator.Calculate(Day.AddHours(9), outHour is { } h ? Day.AddHours(h) : null, [], roundingMinutes: 15);

        Assert.Null(calc.WorkedMinutes);
        Assert.Null(calc.RoundedWorkedMinutes);
        Assert.False(calc.Complete);
        Assert.Contains(issue, calc.Issues);
    }

    [Fact]
    public void Employee_with_several_bad_fields_reports_them_all()
    {
        var e = new Employee
        {
            EmployeeNumber = "EMP-001", FirstName = " ", LastName = "Nguyen", Position = "Barista",
            EmploymentType = EmploymentTypes.All[0], Status = EmployeeStatuses.All[0], StartDate = Day,
            Email = "mia@", Phone = "04ab 345 678", Postcode = "40000", DefaultHourlyRate = -1m,
        };

        // Day is passed as today's date for the date checks, and the start date is set to that
        // same day.
        var fields = Validators.Employee(e, Day).Errors.Select(x => x.Field).ToList();

        foreach (var field in new[] { "FirstName", "Email", "Phone", "Postcode", "DefaultHourlyRate" })
            Assert.Contains(field, fields);
        // Exactly five errors come back, so each bad field yields one error and the valid fields
        // yield none.
        Assert.Equal(5, fields.Count);
    }

    [Fact]
    public void Csv_round_trips_quotes_commas_and_newlines_and_defuses_formulas()
    {
        var tricky = "She said \"hi, there\"\nthen left";

        // The tricky field holds quotes, a comma and a newline, and Parse must rebuild it as one
        // cell of its row.
        var rows = Csv.Parse(Csv.Line(["EMP-001", tricky]) + "\r\n" + Csv.Line(["EMP-002", "plain"]) + "\r\n");

        Assert.Equal([["EMP-001", tricky], ["EMP-002", "plain"]], rows);
        // A leading "=" gets an apostrophe in front of it, while a plain negative number is left
        // as it is.
        Assert.StartsWith("'", Csv.Escape("=1+1"));
        Assert.Equal("-7.5", Csv.Escape("-7.5"));
    }

    [Fact]
    public void Leave_suggestion_counts_work_days_only_or_the_partial_day_times()
    {
        var friday = new DateTime(2025, 3, 7);
        var monday = friday.AddDays(3);

        // Friday to Monday spans four days, but only Friday and Monday are standard work days, so
        // the result is 2 × 456 minutes.
        Assert.Equal(2 * 456, LeaveCalculator.SuggestMinutes(friday, monday, false, null, null, 456, LeaveCalculator.StandardWorkDays));
        // A partial day uses the given times instead: 09:00 to 12:30 is 210 minutes.
        Assert.Equal(210, LeaveCalculator.SuggestMinutes(friday, friday, true, new TimeSpan(9, 0, 0), new TimeSpan(12, 30, 0), 456,
            LeaveCalculator.StandardWorkDays));
    }

    [Theory]
    [InlineData("53 004 085 616", true)]
    [InlineData("53004085616", true)]
    [InlineData("53 004 085 617", false)]
    [InlineData("53 004 085 61", false)]
    public void Abn_must_pass_the_check_digits(string abn, bool valid) => Assert.Equal(valid, Rules.IsValidAbn(abn));

    [Theory]
    [InlineData("0412 345 678", true)]
    [InlineData("(07) 3123 4567", true)]
    [InlineData("+61 412 345 678", true)]
    [InlineData("0412 345 678 x", false)]
    [InlineData("0412 345", false)]
    public void Phone_accepts_australian_shapes_and_refuses_letters_or_short_numbers(string phone, bool valid) =>
        Assert.Equal(valid, Rules.IsValidPhone(phone));
}
