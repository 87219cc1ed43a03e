using PelneNix.Data;

namespace PelneNix.Services;

/// <summary>Search across the application. Nothing calls it yet beyond its creation.</summary>
public sealed class SearchService
{
    public SearchService(Database db, UserSession session)
    {
    }
}
