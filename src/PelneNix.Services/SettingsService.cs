using System.Globalization;
using PelneNix.Data;
using PelneNix.Data.Repositories;

namespace PelneNix.Services;

/// <summary>The application's settings, stored as text by key, with the typed values the services read.</summary>
public sealed class SettingsService(Database db)
{
    public string Get(string key, string fallback = "")
    {
        using var s = db.Open();
        return SettingsRepository.Get(s, key, fallback);
    }

    public void Set(string key, string value)
    {
        using var s = db.Open();
        SettingsRepository.Set(s, key, value);
    }

    public bool GetBool(string key, bool fallback) => bool.TryParse(Get(key), out var b) ? b : fallback;

    public void SetBool(string key, bool value) => Set(key, value ? "true" : "false");

    private int GetInt(string key, int fallback) =>
        int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;

    public bool SetupComplete => GetBool(nameof(SetupComplete), false);
    public string EmployeePrefix => Get(nameof(EmployeePrefix), "EMP");
    public DayOfWeek WeekStart => Enum.TryParse<DayOfWeek>(Get(nameof(WeekStart)), out var d) ? d : DayOfWeek.Monday;

    public IReadOnlyCollection<DayOfWeek> WorkDays
    {
        get
        {
            var days = Get(nameof(WorkDays)).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => Enum.TryParse<DayOfWeek>(x, out var d) ? (DayOfWeek?)d : null).OfType<DayOfWeek>().ToList();
            return days.Count > 0 ? days : Core.LeaveCalculator.StandardWorkDays;
        }
    }

    public int StandardDayMinutes => GetInt(nameof(StandardDayMinutes), 456);
    public bool BreaksPaid => GetBool(nameof(BreaksPaid), false);
    public string DefaultBreakType => Get(nameof(DefaultBreakType), Core.BreakTypes.Meal);
    public int RoundingMinutes => GetInt(nameof(RoundingMinutes), 0);
    public bool TwentyFourHour => GetBool(nameof(TwentyFourHour), false);
    public int LeaveNoticeDays => GetInt(nameof(LeaveNoticeDays), 0);
    public int ExpiryWarningDays => GetInt(nameof(ExpiryWarningDays), 30);
    public string AutoBackup => Get(nameof(AutoBackup), "Off");
    public string BackupFolder => Get(nameof(BackupFolder));
    public bool ReportIncludeLogo => GetBool(nameof(ReportIncludeLogo), true);

    public DateTime? LastBackupUtc => GetUtc(nameof(LastBackupUtc));

    /// <summary>When the trial began; recorded by the first-run setup.</summary>
    public DateTime? TrialStartUtc => GetUtc(nameof(TrialStartUtc));

    private DateTime? GetUtc(string key) =>
        DateTime.TryParse(Get(key), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t) ? t : null;
}
