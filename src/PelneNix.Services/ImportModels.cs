using System.Collections.Generic;
using System.Linq;

namespace PelneNix.Services;

/// <summary>What previewing an import file found.</summary>
public sealed record ImportPreview(
    List<ImportRow> Rows,
    List<string> FileProblems)
{
    /// <summary>
    /// This count is for display only. CanImport needs every row valid, so one bad row blocks the
    /// whole import.
    /// </summary>
    public int ValidCount => Rows.Count(r => r.IsValid);

    /// <summary>True when the import can go ahead (no file problems, at least 1 row and every row valid).</summary>
    public bool CanImport => FileProblems.Count == 0 && Rows.Count > 0
                             && Rows.All(r => r.IsValid);
}
