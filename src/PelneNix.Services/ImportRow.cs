using PelneNix.Core;
using PelneNix.Core.Validation;
using PelneNix.Data;
using PelneNix.Data.Repositories;

namespace PelneNix.Services;

/// <summary>One parsed CSV row plus any problems found with it.</summary>
public sealed record ImportRow(
    int LineNumber, Employee Employee, string DepartmentName, List<string> Problems)
{
    /// <summary>
    /// Computed on each read, so problems added later make the row invalid.
    /// </summary>
    public bool IsValid => Problems.Count == 0;
}
