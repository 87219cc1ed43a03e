using System.Data;
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;

namespace PelneNix.Data;

/// <summary>The SQLite database: sessions for work, the schema, and copies of the file.</summary>
public sealed class Database
{
    private readonly string connectionString;

    // Microsoft.Data.Sqlite writes dates (in the form Format gives), times and decimals as text; Dapper is shown how to read them back.
    static Database()
    {
        // A static constructor registers these once, before Database is first used. Dapper type
        // handlers are global, so they apply to every query in the process.
        SqlMapper.AddTypeHandler(new TextHandler<DateTime>(s => DateTime.Parse(s, CultureInfo.InvariantCulture)));
        SqlMapper.AddTypeHandler(new TextHandler<TimeSpan>(s => TimeSpan.Parse(s, CultureInfo.InvariantCulture)));
        SqlMapper.AddTypeHandler(new TextHandler<decimal>(s => decimal.Parse(s, NumberStyles.Number, CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Live sessions share pooled connections to the one database file.
    /// </summary>
    public Database(AppPaths paths) => connectionString = ConnectionString(paths.DatabaseFile, pooling: true);

    /// <summary>A session for reading, or for a single change.</summary>
    public DbSession Open() => new(Connect(connectionString), transaction: false);

    /// <summary>A session whose changes are kept only when it is committed.</summary>
    public DbSession Begin() => new(Connect(connectionString), transaction: true);

    /// <summary>Brings the schema to the latest version. Returns how many migrations were applied.</summary>
    public int Migrate()
    {
        using var c = Connect(connectionString);
        return Migrations.Apply(c);
    }

    /// <summary>A consistent copy of the live database, taken with SQLite's online backup.</summary>
    public void BackupTo(string file)
    {
        using var source = Connect(connectionString);
        // The copy's connection is not pooled, so no idle pooled connection keeps the file open
        // after the backup.
        using var target = Connect(ConnectionString(file, pooling: false));
        source.BackupDatabase(target);
    }

    /// <summary>Whether a database file passes SQLite's integrity check, and the schema version it holds.</summary>
    public static (bool Ok, int SchemaVersion, string Message) Inspect(string file)
    {
        if (!File.Exists(file)) return (false, 0, "The database file is missing.");
        try
        {
            // This is unpooled for the same reason: the inspected file is not held open once this
            // returns.
            using var c = Connect(ConnectionString(file, pooling: false));
            // The check returns a single "ok" row when the file is sound. Otherwise ExecuteScalar
            // gives the text of the first reported problem.
            var check = c.ExecuteScalar<string>("PRAGMA integrity_check") ?? "";
            if (check != "ok") return (false, 0, check);
            // MAX over an empty table is NULL, which reads as version 0. A file with no
            // SchemaVersions table raises SqliteException and is reported as not ok.
            var version = (int)(c.ExecuteScalar<long?>("SELECT MAX(Version) FROM SchemaVersions") ?? 0);
            return (true, version, "OK");
        }
        catch (SqliteException x)
        {
            return (false, 0, x.Message);
        }
    }

    /// <summary>The one text form every date and time is stored in: sortable, so the SQL can compare it.</summary>
    public static string Format(DateTime value) => value.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);

    private static string ConnectionString(string file, bool pooling) =>
        new SqliteConnectionStringBuilder { DataSource = file, Pooling = pooling }.ToString();

    private static SqliteConnection Connect(string connectionString)
    {
        var c = new SqliteConnection(connectionString);
        c.Open();
        return c;
    }

    private sealed class TextHandler<T>(Func<string, T> read) : SqlMapper.TypeHandler<T>
    {
        /// <summary>
        /// The value goes to the provider unchanged. The provider's text form is what the parsers
        /// in the static constructor read back.
        /// </summary>
        public override void SetValue(IDbDataParameter parameter, T? value) => parameter.Value = value;

        /// <summary>
        /// A value the provider already returns as T passes straight through. Anything else is read
        /// as invariant-culture text.
        /// </summary>
        public override T Parse(object value) => value is T t ? t : read(Convert.ToString(value, CultureInfo.InvariantCulture)!);
    }
}
