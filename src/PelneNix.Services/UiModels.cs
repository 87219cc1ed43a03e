/*
 * Read-only view models for the Clock-In and Daily Attendance screens. The attendance state
 * decides which actions a clock row offers, and computed properties summarise a day's attendance
 * records for display.
 */
using PelneNix.Core;
using PelneNix.Data;

namespace PelneNix.Services
{
    /// <summary>One row of the Clock-In screen: an employee plus their current attendance state, break status and warnings.</summary>
    public sealed record EmployeeClockStatus(
        Employee Employee,
        AttendanceState State,
        AttendanceRecord? Current,
        AttendanceRecord? LastToday,
        LeaveRequest? LeaveToday,
        AttendanceRecord? MissingClockOut,
        int WorkedTodayMinutes)
    {
        /// <summary>
        /// Null when there is no current record or every break on it has an end time.
        /// </summary>
        public BreakRecord? OpenBreak => Current?.Breaks.FirstOrDefault(b => b.EndTime == null);

        public string StateText => AttendanceStates.Text(State);
        /// <summary>
        /// Clock-in is allowed after a clock-out as well as before any shift, so an employee can
        /// start a second shift on the same day.
        /// </summary>
        public bool CanClockIn => State is AttendanceState.NotClockedIn or AttendanceState.ClockedOut;
        public bool CanStartBreak => State == AttendanceState.Working;
        public bool CanEndBreak => State == AttendanceState.OnBreak;
        /// <summary>
        /// Clock-out is only offered from `Working`, so an open break must be ended first.
        /// </summary>
        public bool CanClockOut => State == AttendanceState.Working;
    }

    /// <summary>One row of the Daily Attendance screen.</summary>
    public sealed class DayAttendanceRow
    {
        public required Employee Employee { get; init; }
        public AttendanceState State { get; init; }
        public List<AttendanceRecord> Records { get; init; } = new();
        public LeaveRequest? Leave { get; init; }
        /// <summary>
        /// The count check matters because `Min` throws on an empty list.
        /// </summary>
        public DateTime? FirstIn => Records.Count > 0 ? Records.Min(r => r.ClockIn) : null;
        /// <summary>
        /// If any record is still open, this is null rather than the latest finished time. For
        /// example, one shift out at 12:00 plus one still running gives null, not 12:00.
        /// </summary>
        public DateTime? LastOut => Records.Count > 0 && Records.All(r => r.ClockOut != null) ? Records.Max(r => r.ClockOut) : null;
        public int BreakMinutes { get; init; }
        public int? WorkedMinutes { get; init; }
        public List<string> Warnings { get; init; } = new();
        public bool HasManual => Records.Any(r => r.IsManual);
        public bool HasCorrections => Records.Any(r => r.CorrectionCount > 0);

        public string StatusText
        {
            get
            {
                // The leave type name shows only when there are no records. If the employee
                // clocked in on a leave day, the attendance state is shown instead.
                if (Records.Count == 0 && Leave != null) return Leave.LeaveTypeName;
                // Working/OnBreak mean they still have an open shift, so a "missing clock-out" is not true yet.
                if (Warnings.Any(w => w.Contains("clock-out", StringComparison.OrdinalIgnoreCase)) && State is not (AttendanceState.Working or AttendanceState.OnBreak)) return "Missing Clock-Out";
                return AttendanceStates.Text(State);
            }
        }
    }
}
