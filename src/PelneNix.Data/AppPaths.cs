namespace PelneNix.Data;

/// <summary>Where PelneNix keeps its data: one root folder holding the database, documents, logs and backups.</summary>
public sealed class AppPaths
{
    public AppPaths(string? root = null)
    {
        // A null root falls back to a PelneNix folder under the user's local application data. The
        // path is made absolute once so that Resolve's prefix test compares like with like.
        Root = Path.GetFullPath(root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelneNix"));
    }

    public string Root { get; }
    public string Data => Path.Combine(Root, "Data");
    public string DatabaseFile => Path.Combine(Data, "pelnenix.db");
    public string Logs => Path.Combine(Root, "Logs");
    public string Backups => Path.Combine(Root, "Backups");
    public string Temp => Path.Combine(Root, "Temp");
    public string Reports => Path.Combine(Root, "Reports");
    public string Exports => Path.Combine(Root, "Exports");

    /// <summary>Folders of stored files, relative to the root, that travel with the database in a backup.</summary>
    public IReadOnlyList<string> ManagedFolders { get; } = ["Documents"];

    /// <summary>The full path of a stored relative path; refuses anything that would leave the root.</summary>
    public string Resolve(string relative)
    {
        // Backslashes are turned into the platform separator so stored Windows-style paths resolve
        // everywhere. GetFullPath collapses ".." before the check. An absolute relative replaces
        // Root in Combine, so it passes only if it already lies under the root.
        var full = Path.GetFullPath(Path.Combine(Root, relative.Replace('\\', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling folder whose name starts with Root from passing.
        // The root itself is also refused. The comparison is ordinal, so it is case-sensitive.
        if (!full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidOperationException("The path is outside the PelneNix data folder.");
        return full;
    }

    public void EnsureCreated()
    {
        // CreateDirectory does nothing for folders that already exist, so this can run at every
        // start.
        foreach (var folder in new[] { Root, Data, Logs, Backups, Temp, Reports, Exports }.Concat(ManagedFolders.Select(f => Path.Combine(Root, f))))
            Directory.CreateDirectory(folder);
    }
}
