using Dapper;
using Microsoft.Data.Sqlite;

namespace PelneNix.Data;

/// <summary>
/// One connection, optionally in a transaction. A transaction that is disposed without Commit is rolled back;
/// after Commit the session can still read.
/// </summary>
public sealed class DbSession : IDisposable
{
    private readonly SqliteConnection connection;
    private SqliteTransaction? transaction;

    internal DbSession(SqliteConnection connection, bool transaction)
    {
        this.connection = connection;
        // The transaction starts with the session. Every command below passes it, and
        // Microsoft.Data.Sqlite requires that while a transaction is open on the connection.
        if (transaction) this.transaction = connection.BeginTransaction();
    }

    public IEnumerable<T> Query<T>(string sql, object? param = null) => connection.Query<T>(sql, param, transaction);

    public T? Single<T>(string sql, object? param = null) => connection.QueryFirstOrDefault<T>(sql, param, transaction);

    /// <summary>
    /// When there is no row, the result is default(T) despite the non-null signature.
    /// </summary>
    public T Scalar<T>(string sql, object? param = null) => connection.ExecuteScalar<T>(sql, param, transaction)!;

    public int Execute(string sql, object? param = null) => connection.Execute(sql, param, transaction);

    /// <summary>Runs an INSERT and returns the new row's id.</summary>
    public long Insert(string sql, object? param = null)
    {
        Execute(sql, param);
        // last_insert_rowid is per connection, so it must run on this session right after the
        // INSERT. An INSERT that adds no row leaves the previous id.
        return Scalar<long>("SELECT last_insert_rowid()");
    }

    public void Commit()
    {
        transaction?.Commit();
        transaction?.Dispose();
        // Clearing the transaction lets later reads run without one, and Dispose then has nothing
        // to roll back.
        transaction = null;
    }

    public void Dispose()
    {
        // The uncommitted transaction is disposed, which rolls it back, before its connection
        // closes.
        transaction?.Dispose();
        connection.Dispose();
    }
}
