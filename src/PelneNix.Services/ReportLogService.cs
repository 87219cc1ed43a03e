using PelneNix.Core;
using PelneNix.Data;
using PelneNix.Data.Repositories;

namespace PelneNix.Services;

/// <summary>Which reports were run, in what form, by whom.</summary>
public sealed class ReportLogService(Database db, UserSession session, AuditService audit, IClock clock)
{
    public void Record(string reportName, string format, string filters, string filePath)
    {
        using var s = db.Begin();
        ReportRunRepository.Insert(s, new ReportRun
        {
            GeneratedAt = clock.UtcNow, ReportName = reportName, Format = format, Filters = filters, FilePath = filePath,
            GeneratedByName = session.Name,
        });
        audit.Write(s, AuditActions.ReportGenerated, EntityTypes.Report, null,
            $"{reportName} ({format}){(filePath.Length > 0 ? " saved to " + Path.GetFileName(filePath) : "")}.");
        s.Commit();
    }

    public List<ReportRun> Recent(int limit = 20)
    {
        using var s = db.Open();
        return ReportRunRepository.Recent(s, limit);
    }
}
