/*
 * Manages employee documents: the list of document types, attaching files to employees, editing
 * details, archiving, and expiry reporting. Each write checks a permission on the session,
 * validates the input, and opens a transaction with db.Begin. It writes the change and an audit
 * entry in that same session, then commits. Reads use db.Open. Add copies the source file into the
 * managed store before inserting the row, and passes that copy to files.Discard if any later step
 * throws. Expiry dates are judged against the injected clock's date.
 */
using System.Linq;
using PelneNix.Core;
using PelneNix.Core.Validation;
using PelneNix.Data;
using PelneNix.Data.Repositories;

namespace PelneNix.Services;

/// <summary>A document to attach to an employee file.</summary>
public sealed record NewDocument(
    long EmployeeId,
    long DocumentTypeId,
    string Title,
    string SourceFile,
    string DocumentNumber = "",
    DateTime? IssueDate = null,
    DateTime? ExpiryDate = null,
    string Notes = "");

/// <summary>Employee documents - attached files with expiry tracking.</summary>
public sealed class DocumentService
{
    private Database db;
    private UserSession session;
    private AuditService audit;
    private FileStore files;
    private SettingsService settings;
    private IClock clock;

    /// <summary>
    /// Stores the dependencies as given, with no null checks.
    /// </summary>
    public DocumentService(
        Database db, UserSession session, AuditService audit, FileStore files,
        SettingsService settings, IClock clock)
    {
        this.db = db;
        this.session = session;
        this.audit = audit;
        this.files = files;
        this.settings = settings;
        this.clock = clock;
    }

    /// <summary>
    /// The default document types, each ensured on the database - editable and extensible
    /// from Settings > Document Types.
    /// </summary>
    public static readonly (string Name, string Category)[] DefaultTypes =
    {
        ("Employment Contract", "Employment Documents"),
        ("Position Description", "Employment Documents"),
        ("Tax File Number Declaration", "Employment Documents"),
        ("Superannuation Choice Form", "Employment Documents"),
        ("First Aid Certificate", "Certificates"),
        ("White Card", "Certificates"),
        ("Working With Children Check", "Certificates"),
        ("Induction Record", "Training Records"),
        ("Training Certificate", "Training Records"),
        ("Driver Licence", "Licence/Qualification Documents"),
        ("Electrical Licence", "Licence/Qualification Documents"),
        ("Trade Qualification", "Licence/Qualification Documents"),
        ("Proof of Identity", "ID/Administrative Documents"),
        ("Visa / Work Rights", "ID/Administrative Documents"),
        ("Other Document", "Other")
    };

    /// <summary>
    /// Works inside the caller's session and does not commit, so the caller decides when these
    /// writes are saved.
    /// </summary>
    internal static void EnsureDefaultTypes(DbSession s)
    {
        // Sort orders start at 10 and step by 10 in array order, so the fifteen defaults get 10,
        // 20, … 150.
        int order = 10;
        foreach (var (name, category) in DefaultTypes)
        {
            DocumentRepository.EnsureType(s, name, category, order);
            order += 10;
        }
    }

    public List<DocumentType> Types(bool activeOnly = false)
    {
        using var s = db.Open();
        return DocumentRepository.Types(s, activeOnly);
    }

    public DocumentType AddType(string name, string category)
    {
        // The permission is checked before any validation or database access.
        session.Require(Permission.ManageSettings);
        var result = new ValidationResult();
        if (Rules.IsBlank(name)) result.Add("Name", "Document type name is required.", "Required");
        if (!DocumentCategories.All.Contains(category))
            result.Add("Category", "Choose a category.", "Required");
        // The duplicate check reads the types inside the same transaction that inserts the new
        // one.
        using var s = db.Begin();
        // Compares the cleaned name against every type, inactive ones included, ignoring case. For
        // example, "white card" clashes with an existing "White Card".
        if (!Rules.IsBlank(name) && DocumentRepository.Types(s, false).Any(t =>
                t.Name.Equals(Rules.Clean(name), StringComparison.OrdinalIgnoreCase)))
            result.Add("Name", "That document type already exists.", "Duplicate");
        // Every problem found above is reported together, and nothing is inserted when there is
        // any problem.
        result.ThrowIfInvalid();
        // A sort order of 500 is above every default order (10 to 150).
        var t = new DocumentType
        {
            Name = Rules.Clean(name),
            Category = category,
            IsActive = true,
            SortOrder = 500
        };
        // InsertType returns the new id, which is kept on the returned object and recorded in the
        // audit entry.
        t.Id = DocumentRepository.InsertType(s, t);
        audit.Write(s, "Settings Changed", "Settings", t.Id,
            $"Document type {t.Name} ({category}) added.");
        s.Commit();
        return t;
    }

    public List<EmployeeDocument> List(DocumentFilter? filter = null)
    {
        using var s = db.Open();
        return DocumentRepository.List(s, filter ?? new DocumentFilter());
    }

    public EmployeeDocument? Get(long id)
    {
        using var s = db.Open();
        return DocumentRepository.Get(s, id);
    }

    /// <summary>Copy a file into the managed folder and attach it to an employee.</summary>
    public EmployeeDocument Add(NewDocument d)
    {
        session.Require(Permission.ManageDocuments);
        ValidationResult result = Validators.Document(
            d.EmployeeId, d.DocumentTypeId, d.Title, d.SourceFile, d.IssueDate, d.ExpiryDate, true);
        // The source file is checked only when a path was given.
        if (!Rules.IsBlank(d.SourceFile))
        {
            string? problem = FileStore.CheckSource(d.SourceFile, FileKind.Document);
            if (problem != null) result.Add("File", problem, "File");
        }
        // Declared outside the try so the catch can hand the stored copy to Discard. It is still
        // null if the failure happens before Copy.
        StoredCopy? file = null;
        try
        {
            using var s = db.Begin();
            // The lookup runs only for a positive id. A "Missing" problem is added only when a
            // positive id finds no row.
            Employee? employee = d.EmployeeId > 0
                ? EmployeeRepository.Get(s, d.EmployeeId)
                : null;
            if (d.EmployeeId > 0 && employee == null)
                result.Add("Employee", "That employee no longer exists.", "Missing");
            DocumentType? type = d.DocumentTypeId > 0
                ? DocumentRepository.Type(s, d.DocumentTypeId)
                : null;
            if (d.DocumentTypeId > 0 && type == null)
                result.Add("DocumentType", "Choose a document type.", "Missing");
            // Throwing here, before Copy, means invalid input never copies a file into the store.
            result.ThrowIfInvalid();

            // The stored copy's name, path, size and hash come from this result and are saved on
            // the row.
            file = files.Copy(d.SourceFile, FileKind.Document, d.EmployeeId);
            var document = new EmployeeDocument
            {
                EmployeeId = d.EmployeeId,
                DocumentTypeId = d.DocumentTypeId,
                Title = Rules.Clean(d.Title),
                DocumentNumber = Rules.Clean(d.DocumentNumber),
                OriginalFilename = file.OriginalFilename,
                StoredFilename = file.StoredFilename,
                RelativePath = file.RelativePath,
                SizeBytes = file.SizeBytes,
                Sha256 = file.Sha256,
                IssueDate = d.IssueDate?.Date,
                ExpiryDate = d.ExpiryDate?.Date,
                Notes = (d.Notes ?? "").Trim(),
                AddedByName = session.Name,
                CreatedAt = clock.UtcNow
            };
            document.Id = DocumentRepository.Insert(s, document);
            // The audit text names the type, title and employee, and adds the expiry date only
            // when one is set.
            audit.Write(s, "Document Added", "Document", document.Id,
                $"{type!.Name} \"{document.Title}\" added for {employee!.FullName}" +
                (document.ExpiryDate.HasValue
                    ? $" (expires {Formats.Date(document.ExpiryDate)})."
                    : "."));
            s.Commit();
            // Reads the committed row back through a new session.
            return Get(document.Id)!;
        }
        catch
        {
            // Runs for any failure after the transaction started, including validation, copy,
            // insert, audit and commit errors. The bare throw then rethrows the original
            // exception.
            files.Discard(file);
            throw;
        }
    }

    /// <summary>
    /// Edit a document's details. The attached file itself isn't changed here - replace
    /// the file by archiving this document and adding a new one, so the old version stays
    /// on the timeline.
    /// </summary>
    public EmployeeDocument UpdateDetails(EmployeeDocument d)
    {
        session.Require(Permission.ManageDocuments);
        // Passes no source file and false because details editing never touches the stored file.
        Validators.Document(d.EmployeeId, d.DocumentTypeId, d.Title, null, d.IssueDate, d.ExpiryDate, false)
            .ThrowIfInvalid();
        using var s = db.Begin();
        // Confirms the row exists and supplies the employee name for the audit text.
        EmployeeDocument current = DocumentRepository.Get(s, d.Id)
            ?? throw new BusinessRuleException("That document no longer exists.");
        // The same cleaning as Add is applied before the row is saved.
        d.Title = Rules.Clean(d.Title);
        d.DocumentNumber = Rules.Clean(d.DocumentNumber);
        d.Notes = (d.Notes ?? "").Trim();
        DocumentRepository.UpdateDetails(s, d);
        audit.Write(s, "Document Edited", "Document", d.Id,
            $"Document \"{d.Title}\" for {current.EmployeeName} updated.");
        s.Commit();
        return Get(d.Id)!;
    }

    /// <summary>Archive a document - out of active lists but kept on the record. Never deletes.</summary>
    public void Archive(long id, string reason = "")
    {
        session.Require(Permission.ManageDocuments);
        using var s = db.Begin();
        EmployeeDocument current = DocumentRepository.Get(s, id)
            ?? throw new BusinessRuleException("That document no longer exists.");
        // Only the archive operation runs here; the stored file is not discarded.
        DocumentRepository.Archive(s, id);
        // The reason is appended, cleaned, only when it is not blank.
        audit.Write(s, "Document Archived", "Document", id,
            $"Document \"{current.Title}\" for {current.EmployeeName} archived." +
            (Rules.IsBlank(reason) ? "" : " Reason: " + Rules.Clean(reason)));
        s.Commit();
    }

    /// <summary>
    /// The full path of the document's stored copy - null when the file is missing.
    /// </summary>
    public string? FilePath(EmployeeDocument d)
    {
        string? full = files.FullPath(d.RelativePath);
        // Returns null both when FullPath gives no path and when the path does not exist on disk.
        return full != null && File.Exists(full) ? full : null;
    }

    /// <summary>Whether the stored copy still matches its SHA-256 hash from when it was stored.</summary>
    public bool VerifyIntegrity(EmployeeDocument d) => files.VerifyIntegrity(d.RelativePath, d.Sha256);

    /// <summary>Active documents expiring within the window, expired ones included.</summary>
    public List<EmployeeDocument> Expiring(int withinDays)
    {
        using var s = db.Open();
        // The cutoff is today plus withinDays. For example, today 1 March with withinDays 30 gives
        // 31 March. Only the expiry cutoff is set, so all other filter fields keep their defaults.
        return DocumentRepository.List(s, new DocumentFilter(
            ExpiringBefore: clock.Today.AddDays(withinDays)));
    }

    /// <summary>The status of a document's expiry - see <see cref="ExpiryCalculator"/>.</summary>
    public string Status(EmployeeDocument d) =>
        ExpiryCalculator.Badge(d.ExpiryDate, clock.Today, settings.ExpiryWarningDays);
}
