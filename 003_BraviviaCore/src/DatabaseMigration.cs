using System.Collections.Generic;

namespace Bravivia.Core;

/// <summary>
/// One entry per table, holding its row count and a SHA-256 checksum for comparing the copy.
/// </summary>
public sealed record MigrationTableValidation(string Table, long Rows, string Sha256);

public sealed record DatabaseMigrationResult(
    string BackupPath,
    IReadOnlyList<MigrationTableValidation> Tables,
    bool Verified);

/// <summary>
/// A company file copied from a snapshot under a new database identity.
/// </summary>
public sealed record StandaloneForkResult(string Path, string SourceDatabaseId, string NewDatabaseId);

/// <summary>Moves a SQLite company into an empty MySQL database and verifies the copy.</summary>
public static class SqliteMySqlMigration
{
    public static DatabaseMigrationResult Migrate(string sqlitePath, string mysqlConnectionString, string verificationSnapshot, string user, string password) =>
        Store.MigrateFromSqlite(sqlitePath, mysqlConnectionString, verificationSnapshot, user, password);
}
