/*
 * Runs a Store against a MySQL database with the same tables, rules and value types as its SQLite
 * form. Connect builds each connection, forcing driver options and, when a SHA-256 pin is given,
 * installing a certificate callback. The private constructor opens that connection, prepares the
 * session, refuses an incompatible or broken existing company, and brings the schemas up to date.
 * CreateMySql and MigrateFromSqlite require an empty database, run the schema script, build the
 * store with create true, add triggers after the data, and drop all tables if the build fails;
 * migration then exports the copy to SQLite and compares table fingerprints. While the store is
 * open, _mySqlDeletionContext mirrors _deletingInvoiceId into the session variable the delete
 * triggers read, and a reconnect outside a transaction resets that cache and the session settings.
 */
using System.Data;
using System.Globalization;
using MySqlConnector;

namespace Bravivia.Core;

public sealed partial class Store
{
    /// <summary>
    /// A company on a MySQL server. Path names a folder on this computer that keeps the
    /// company's local backups, one per server and database.
    /// </summary>
    private Store(MySqlConnection connection, bool create)
    {
        // Reads server, port and database back from the connection string itself, so the backup
        // folder follows whatever string reached the constructor from OpenMySql, CreateMySql or
        // MigrateFromSqlite.
        var builder = new MySqlConnectionStringBuilder(connection.ConnectionString);
        // Characters the file system forbids become underscores, and ':' is replaced even on
        // platforms that allow it; host db1, port 3306 and database shop give db1-3306-shop, and
        // host ::1 gives __1-3306-shop.
        var folder = string.Concat((builder.Server + "-" + builder.Port + "-" + builder.Database).Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) || c == ':' ? '_' : c));
        // Only the local application data base folder is created if missing, which is what
        // SpecialFolderOption.Create covers; Path then ends in the database name plus .mysql, e.g.
        // …/Bravivia/MySql/db1-3306-shop/shop.mysql.
        Path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Bravivia", "MySql", folder, builder.Database + ".mysql");
        // From here the store holds the connection, and the catch below disposes it if any step
        // fails, so a caller must not reuse it after a throw.
        _db = connection;
        try
        {
            // CreateMySql and MigrateFromSqlite pass a connection they have already opened, while
            // OpenMySql passes an unopened one, so Open runs only when it is needed.
            if (_db.State != ConnectionState.Open) _db.Open();
            // The session is prepared before any query below, so even these checks run with
            // PIPES_AS_CONCAT and UTC.
            PrepareMySqlSession();
            // An existing company must have bravivia_write_lock, and its row 1 must carry
            // DatabaseSchemaVersion; the schema script seeds that row with 15. When the table is
            // missing, the || short-circuits, so the second query never runs against an absent
            // table. With create true both checks are skipped because the tables are still being
            // built.
            if (!create && (ScalarLong("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema=DATABASE() AND table_name='bravivia_write_lock'") != 1
                || ScalarLong("SELECT schema_version FROM bravivia_write_lock WHERE id=1") != DatabaseSchemaVersion))
                throw new BusinessException("قاعدة البيانات لا تحتوي شركة متوافقة مع هذا الإصدار.");
            // An existing company is also refused when any row comes back from the foreign key
            // check, meaning some child row names no parent. This is where orphans from a
            // migration copied with FOREIGN_KEY_CHECKS=0 would be caught.
            if (!create && Table("PRAGMA foreign_key_check").Rows.Count > 0) throw new BusinessException("قاعدة البيانات تالفة؛ اختر نسخة احتياطية سليمة.");
            // Application schema upkeep runs on both paths. Synchronization schema runs only for
            // an existing company, because CreateMySql calls it itself after seeds and triggers,
            // and a migrated database gets it when MigrateFromSqlite reopens it through OpenMySql.
            EnsureApplicationSchema(); if (!create) EnsureSynchronizationSchema();
        }
        catch { _db.Dispose(); throw; }
    }

    /// <summary>
    /// No certificate pin is applied here, so TLS validation follows the SslMode written in the
    /// string.
    /// </summary>
    public static Store OpenMySql(string connectionString) => new(Connect(connectionString, null), false);
    /// <summary>
    /// BuildConnectionString picks the SslMode, and the options' pin, if set, goes to Connect to
    /// install the certificate callback.
    /// </summary>
    public static Store OpenMySql(MySqlConnectionOptions options) => new(Connect(options.BuildConnectionString(), options.ServerCertificateSha256), false);

    /// <summary>
    /// User variables carry the deletion context, and a pinned certificate replaces the chain
    /// check: the server must present exactly that certificate.
    /// </summary>
    static MySqlConnection Connect(string connectionString, string? certificateSha256)
    {
        // The string is reparsed and two settings are forced whatever the caller wrote.
        // AllowUserVariables lets SQL text that names a session variable such as
        // @bravivia_deleting_invoice, which is not a command parameter, reach the server.
        // GuidFormat None keeps GUID-shaped columns as their stored text or bytes.
        var connection = new MySqlConnection(new MySqlConnectionStringBuilder(connectionString) { AllowUserVariables = true, GuidFormat = MySqlGuidFormat.None }.ConnectionString);
        // With a pin, the callback's answer alone decides and the policy-error argument is
        // ignored. The certificate passes when the hex SHA-256 of its raw DER bytes equals the
        // pin, ignoring case. A pin written with colons or spaces cannot match, because
        // Convert.ToHexString emits 64 bare hex digits.
        if (certificateSha256 is not null)
            connection.RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate is not null
                && string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(certificate.GetRawCertData())), certificateSha256, StringComparison.OrdinalIgnoreCase);
        // The connection is returned unopened; each caller opens it when ready.
        return connection;
    }

    /// <summary>
    /// Creates a company in an empty MySQL database: the same tables, rules and seeds as Create.
    /// A failure removes the tables it made.
    /// </summary>
    public static Store CreateMySql(string connectionString, string company, string currency, string username, string password)
    {
        // Inputs are checked before any hashing or connecting, so a blank company or user name
        // fails without touching the server; the currency lookup's result is not kept.
        Required(company, "اسم الشركة"); Required(username, "اسم المستخدم"); CurrencyCatalog.Get(currency);
        // The password is hashed before the connection opens, so a hashing failure leaves the
        // database untouched.
        var hash = Passwords.Hash(password);
        // This connects with no certificate pin, so TLS follows the string's SslMode.
        var connection = Connect(connectionString, null);
        connection.Open();
        // A database holding any table or view is refused. The connection is disposed by hand
        // because no Store owns it yet. This emptiness check also lets the cleanup below drop
        // every table without removing any it didn't create.
        if (MySqlTableCount(connection) != 0) { connection.Dispose(); throw new BusinessException("قاعدة البيانات ليست فارغة؛ اختر قاعدة جديدة."); }
        // s stays null until the constructor returns, which tells the catch whether to dispose the
        // bare connection or the store.
        Store? s = null;
        try
        {
            // Tables and their seed rows (the write lock version row, settings, the main warehouse
            // and the base price list) are created first, on the same connection the store will
            // use.
            CreateMySqlTables(connection);
            // With create true, the constructor skips the compatibility and foreign key checks
            // meant for a finished company.
            s = new Store(connection, true);
            // SyncMySqlSchema runs through the store, so it shares the session the constructor
            // prepared.
            s.Execute(SyncMySqlSchema);
            // Company seeds run inside Atomic; the lambda returns 0 only to give the call a
            // result.
            s.Atomic(() => { s.SeedCompany(company, currency, username, hash); return 0; });
            // Triggers are added after the seeds, the same order MigrateFromSqlite uses for copied
            // data.
            CreateMySqlTriggers(connection);
            // Synchronization schema comes last, because the constructor skipped it while create
            // was true.
            s.EnsureSynchronizationSchema();
            return s;
        }
        catch
        {
            // Before the store exists only the raw connection is held; after that, the store is
            // disposed instead.
            if (s is null) connection.Dispose(); else s.Dispose();
            // Cleanup opens its own connection because this one is gone. Since the database was
            // empty at the start, dropping all its tables removes just what this call made.
            DropMySqlTables(connectionString);
            // The original failure is rethrown; DropMySqlTables swallows its own MySQL errors, so
            // they cannot replace it.
            throw;
        }
    }

    /// <summary>
    /// Copies every table of a SQLite company into an empty MySQL database inside one transaction,
    /// adds the triggers after the data, then exports the MySQL copy to a SQLite snapshot and
    /// compares each table's row count and content hash with the source.
    /// </summary>
    internal static DatabaseMigrationResult MigrateFromSqlite(string sqlitePath, string connectionString, string verificationSnapshot, string user, string password)
    {
        // The SQLite source stays open to the end because the verification rereads its tables.
        using var source = Open(sqlitePath);
        // Only an admin of the source company can migrate it; a wrong login or role stops here,
        // before the server is touched.
        source.Login(user, password); source.Need("admin");
        // User tables are listed without SQLite's internal sqlite_ ones and sorted by name in
        // binary order. This order drives both the copy and the checks, so document_lines is
        // copied before documents.
        var tables = source.Table("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name").Rows.Cast<DataRow>().Select(r => (string)r[0]).ToList();
        var connection = Connect(connectionString, null);
        connection.Open();
        // This is the same emptiness rule as CreateMySql, and it is what makes dropping all tables
        // on failure limited to this migration's own work.
        if (MySqlTableCount(connection) != 0) { connection.Dispose(); throw new BusinessException("قاعدة البيانات ليست فارغة؛ اختر قاعدة جديدة."); }
        try
        {
            CreateMySqlTables(connection);
            // target is disposed when the try block ends, before the database is reopened below.
            using var target = new Store(connection, true);
            target.Execute(SyncMySqlSchema);
            // Foreign key checks are off for this session so tables can be filled in name order
            // even when a child sorts before its parent. MySQL does not recheck existing rows when
            // the setting is turned back on, so orphans are caught by the reopen below.
            target.Execute("SET FOREIGN_KEY_CHECKS=0");
            // The whole copy is a single Atomic call, so the seed deletions and every insert
            // belong to one unit of work.
            target.Atomic(() =>
            {
                // The seeds of the new schema give way to the source's own rows.
                foreach (var seeded in new[] { "settings", "warehouses", "price_lists" }) target.Execute("DELETE FROM " + seeded);
                // Every listed source table is copied whole; a table or column the MySQL schema
                // lacks makes its INSERT fail and sends control to the catch.
                foreach (var table in tables)
                {
                    // SELECT * keeps the source's column order, which the INSERT text and the
                    // parameter names both follow.
                    var rows = source.Table("SELECT * FROM `" + table + "`");
                    var columns = rows.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
                    // For columns id, name and price this builds INSERT INTO
                    // `t`(`id`,`name`,`price`) VALUES($p0,$p1,$p2). Column names come from the
                    // source, so each must also exist in the target table.
                    var sql = "INSERT INTO `" + table + "`(" + string.Join(",", columns.Select(c => "`" + c + "`")) + ") VALUES(" + string.Join(",", columns.Select((_, i) => "$p" + i)) + ")";
                    // Each row is its own INSERT, with parameters p0…pn in column order. DBNull is
                    // passed as null so NULLs copy as NULL; other values go as SQLite returned
                    // them.
                    foreach (DataRow row in rows.Rows) target.Execute(sql, columns.Select((_, i) => ("p" + i, row[i] is DBNull ? null : row[i])).ToArray());
                }
                return 0;
            });
            // Checks are turned back on after the copy; this does not validate the rows already
            // inserted.
            target.Execute("SET FOREIGN_KEY_CHECKS=1");
            // Triggers are created only after all data is in, so none of them runs on the copied
            // rows.
            CreateMySqlTriggers(connection);
        }
        catch { DropMySqlTables(connectionString); throw; }
        // The copy is reopened as a normal company, which runs the version and foreign key checks
        // on it, then exported to the snapshot file; the using closes it before the snapshot is
        // read.
        using (var migrated = OpenMySql(connectionString)) migrated.ExportMySqlSnapshot(verificationSnapshot);
        // The snapshot is read through SQLite, so both sides are compared with the same driver and
        // value types.
        using var copy = Open(verificationSnapshot);
        var checks = new List<MigrationTableValidation>(); var verified = true;
        // Each source table is read again and compared with the same table in the snapshot.
        foreach (var table in tables)
        {
            var expected = TableFingerprint(source.Table("SELECT * FROM `" + table + "`"));
            var found = TableFingerprint(copy.Table("SELECT * FROM `" + table + "`"));
            // One mismatch makes verified false without throwing, and the remaining tables are
            // still checked and listed.
            verified &= expected == found;
            // The recorded count and hash are the copy's, so a caller sees what actually landed in
            // MySQL.
            checks.Add(new MigrationTableValidation(table, found.Rows, found.Sha256));
        }
        return new DatabaseMigrationResult(sqlitePath, checks, verified);
    }

    /// <summary>Row count and a hash of the rows' invariant text, independent of row order.</summary>
    static (long Rows, string Sha256) TableFingerprint(DataTable table)
    {
        var rows = table.Rows.Cast<DataRow>().Select(r => string.Join("\u001f", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName + "=" + CanonicalSyncValue(r[c])))).Order(StringComparer.Ordinal);
        // The row count is reported next to the hash, so two tables with equal content but
        // different counts cannot look alike.
        return (table.Rows.Count, SyncHash(string.Join("\u001e", rows)));
    }

    /// <summary>
    /// Counts tables and views in the connection's current database; 0 is the precondition of
    /// CreateMySql and MigrateFromSqlite.
    /// </summary>
    static long MySqlTableCount(MySqlConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema=DATABASE()";
        // Convert.ToInt64 accepts whichever integer type the driver returns for COUNT(*).
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Statements run one by one, each in its own command and with no transaction. The first
    /// failure throws and skips the rest, while earlier statements stay in effect.
    /// </summary>
    static void RunMySql(MySqlConnection connection, IEnumerable<string> statements)
    {
        foreach (var sql in statements)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The script is split wherever a semicolon ends a line, so no statement may contain ';'
    /// followed by a newline inside it. Foreign key checks are off around the script so a table can
    /// reference one created later, and they are turned back on after the last statement succeeds.
    /// </summary>
    static void CreateMySqlTables(MySqlConnection connection) =>
        RunMySql(connection, MySqlBusinessSchema.Split(";\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Prepend("SET FOREIGN_KEY_CHECKS=0").Append("SET FOREIGN_KEY_CHECKS=1"));

    /// <summary>
    /// Each trigger is one compound statement with inner semicolons, so the array is run as is,
    /// without splitting.
    /// </summary>
    static void CreateMySqlTriggers(MySqlConnection connection) => RunMySql(connection, MySqlTriggers);

    /// <summary>
    /// Undoes a failed create or migration by removing all tables in the database the string names.
    /// </summary>
    static void DropMySqlTables(string connectionString)
    {
        try
        {
            // A fresh connection is used because the caller's may already be disposed.
            using var connection = Connect(connectionString, null);
            connection.Open();
            var tables = new List<string>();
            // Names are collected and the reader closed first, because the connection cannot run
            // DROP statements while a reader is open on it.
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT table_name FROM information_schema.tables WHERE table_schema=DATABASE()";
                using var reader = command.ExecuteReader();
                while (reader.Read()) tables.Add(reader.GetString(0));
            }
            // With foreign key checks off, tables can be dropped in any order; for example,
            // documents can go before the document_lines that reference it.
            RunMySql(connection, tables.Select(t => "DROP TABLE IF EXISTS `" + t + "`").Prepend("SET FOREIGN_KEY_CHECKS=0").Append("SET FOREIGN_KEY_CHECKS=1"));
        }
        catch (MySqlException) { }
    }

    /// <summary>Runs after a dropped MySQL connection has been opened again.</summary>
    internal Action? NativeReconnectBinding { get; set; }
    long? _mySqlDeletionContext;

    /// <summary>
    /// Reopens a MySQL connection the server or network dropped. Inside a transaction nothing is
    /// reopened: the failure must surface and roll the work back.
    /// </summary>
    void ReconnectNativeDatabase()
    {
        // Nothing happens for SQLite, inside a transaction, or while the connection still reports
        // Open.
        if (!IsMySql || _tx is not null || _db.State == ConnectionState.Open) return;
        // The connection is closed first so Open can start cleanly from a broken state.
        _db.Close();
        _db.Open();
        // The new session has no user variables, so the cache goes back to null to match it, and
        // the next differing value is resent.
        _mySqlDeletionContext = null;
        // sql_mode and the time zone are per-session settings and were lost with the old session.
        PrepareMySqlSession();
        // The hook runs last, on a session that is already prepared.
        NativeReconnectBinding?.Invoke();
    }

    /// <summary>
    /// Session settings every MySQL connection needs: || concatenates as in SQLite, and
    /// comparisons and dates follow UTC text.
    /// </summary>
    void PrepareMySqlSession()
    {
        using var command = _db.CreateCommand();
        // PIPES_AS_CONCAT is appended to the existing mode, so 'a' || 'b' yields 'ab' instead of a
        // logical OR. time_zone '+00:00' makes NOW() and timestamp conversions use UTC.
        command.CommandText = "SET SESSION sql_mode=CONCAT(@@sql_mode,',PIPES_AS_CONCAT'),time_zone='+00:00'";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The delete triggers read @bravivia_deleting_invoice, the MySQL counterpart of the SQLite
    /// function bravivia_deleting_invoice(); it is sent only when the value changed.
    /// </summary>
    void SetMySqlDeletionContext()
    {
        // The round trip is skipped when the server already holds this value; two nulls count as
        // equal, matching an unset variable.
        if (_mySqlDeletionContext == _deletingInvoiceId) return;
        using var command = _db.CreateCommand();
        // The command joins the open transaction, if any, because the driver rejects commands that
        // don't name the connection's active transaction.
        command.Transaction = _tx;
        command.CommandText = "SET @bravivia_deleting_invoice=@deleting";
        // The id is sent as a parameter rather than as text. The triggers compare through
        // COALESCE(...,0), so while no invoice is named, a movements row whose document_id is NULL
        // can still be deleted.
        var deleting = command.CreateParameter(); deleting.ParameterName = "@deleting"; deleting.Value = _deletingInvoiceId; command.Parameters.Add(deleting);
        command.ExecuteNonQuery();
        // The cache changes only after the server has accepted the SET, so a failed send is
        // retried on the next call.
        _mySqlDeletionContext = _deletingInvoiceId;
    }

    /// <summary>
    /// Gives a MySQL value the type SQLite returns for the same column: integers as long, real
    /// numbers as double, and the decimal text columns as text.
    /// </summary>
    static object? MySqlValue(object? value, Type? type)
    {
        // null and DBNull pass through unchanged.
        if (value is null or DBNull) return value;
        // When a target type is given, the value is coerced to it with invariant culture; decimal
        // 12.50 becomes "12.50". In the long case, Convert.ToInt64 throws OverflowException for a
        // ulong above long.MaxValue.
        if (type == typeof(string)) return value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
        if (type == typeof(double)) return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        if (type == typeof(long)) return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        // Without a matching type, the CLR type decides. true becomes 1L, integer types become
        // long, and a decimal becomes long when it is whole and in range, otherwise double: 12.00m
        // gives 12L, 12.5m gives 12.5, and 1e20m gives 1E+20. Text, bytes and other values are
        // returned as is.
        return value switch
        {
            bool flag => flag ? 1L : 0L,
            sbyte or byte or short or ushort or int or uint or long or ulong => Convert.ToInt64(value, CultureInfo.InvariantCulture),
            decimal number => number == decimal.Truncate(number) && Math.Abs(number) <= long.MaxValue ? (long)number : (double)number,
            float or double => Convert.ToDouble(value, CultureInfo.InvariantCulture),
            _ => value
        };
    }

    /// <summary>
    /// Picks the .NET type of a result column so tables match what SQLite would return; string,
    /// double and long are the three types MySqlValue coerces to.
    /// </summary>
    static Type MySqlFieldType(Type type, string name, int? scale, string? baseColumn)
    {
        // Columns listed in DecimalTextColumns stay text. The base column name is checked when
        // known, so an alias cannot hide a listed column; the result name is the fallback.
        if (DecimalTextColumns.Contains(baseColumn ?? name)) return typeof(string);
        // A DECIMAL with scale 0 or no scale, such as SUM over a BIGINT column, maps to long; any
        // positive scale maps to double.
        if (type == typeof(decimal)) return scale is null or 0 ? typeof(long) : typeof(double);
        if (type == typeof(float) || type == typeof(double)) return typeof(double);
        // Booleans and all integer widths map to long, the type SQLite uses for INTEGER.
        if (type == typeof(bool) || type == typeof(sbyte) || type == typeof(byte) || type == typeof(short) || type == typeof(ushort) || type == typeof(int) || type == typeof(uint) || type == typeof(ulong)) return typeof(long);
        // Other types, such as string or byte[], stay as the driver reports them.
        return type;
    }

    /// <summary>
    /// The MySQL form of PRAGMA foreign_key_check: one row (table, rowid, parent, fkid) for each
    /// child row whose key names no parent row.
    /// </summary>
    DataTable MySqlForeignKeyErrors()
    {
        var result = new DataTable();
        result.Columns.Add("table", typeof(string)); result.Columns.Add("rowid", typeof(long)); result.Columns.Add("parent", typeof(string)); result.Columns.Add("fkid", typeof(long));
        // Returns one row per column of each foreign key in the current database, sorted so a
        // key's columns arrive in declared order. Grouping by table and constraint merges a
        // composite key, such as product_prices(product_id,unit) referencing product_units, into
        // one group.
        var keys = Table("SELECT table_name,constraint_name,column_name,referenced_table_name,referenced_column_name FROM information_schema.key_column_usage WHERE table_schema=DATABASE() AND referenced_table_name IS NOT NULL ORDER BY table_name,constraint_name,ordinal_position")
            .Rows.Cast<DataRow>().GroupBy(r => ((string)r[0], (string)r[1]));
        // fkid numbers constraints in the order they are read, across all tables, starting at 0.
        long fkid = 0;
        foreach (var key in keys)
        {
            // Pairs each child column with its parent column, in key order.
            var columns = key.Select(r => ((string)r[2], (string)r[4])).ToArray();
            // All rows of one constraint name the same parent table, so the first row's value is
            // used.
            var parent = (string)key.First()[3];
            // Counts child rows whose key columns are all non-null but have no parent row with
            // equal values; a row with any NULL key column is not an error. For product_prices
            // this checks c.`product_id` and c.`unit` against p.`product_id` and p.`name` in
            // product_units.
            var sql = "SELECT COUNT(*) FROM `" + key.Key.Item1 + "` c WHERE " + string.Join(" AND ", columns.Select(c => "c.`" + c.Item1 + "` IS NOT NULL"))
                + " AND NOT EXISTS(SELECT 1 FROM `" + parent + "` p WHERE " + string.Join(" AND ", columns.Select(c => "p.`" + c.Item2 + "`=c.`" + c.Item1 + "`")) + ")";
            // The count query runs once and adds that many identical rows; for example, 3 orphans
            // give 3 rows. rowid is DBNull because InnoDB tables have no rowid.
            for (var missing = ScalarLong(sql); missing > 0; missing--) result.Rows.Add(key.Key.Item1, DBNull.Value, parent, fkid);
            // fkid advances for each constraint, even one with no orphans, so ids stay tied to key
            // order.
            fkid++;
        }
        // An empty table means every foreign key in the database is satisfied.
        return result;
    }

    /// <summary>
    /// The business schema of Create in MySQL form: same tables, column order, keys and checks.
    /// Text compares as in SQLite (binary) unless SQLite said NOCASE. A generated column stands in
    /// for SQLite's partial index of one open shift per user. bravivia_write_lock holds the row
    /// every write transaction locks first, with the schema version.
    /// </summary>
    const string MySqlBusinessSchema = """
CREATE TABLE bravivia_write_lock(id INT PRIMARY KEY,schema_version INT NOT NULL) ENGINE=InnoDB;
INSERT INTO bravivia_write_lock VALUES(1,15);
CREATE TABLE settings(`key` VARCHAR(190) PRIMARY KEY,value TEXT NOT NULL) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
INSERT INTO settings VALUES('theme','blue');
INSERT INTO settings VALUES('document_high_water','0');
CREATE TABLE users(id BIGINT PRIMARY KEY AUTO_INCREMENT,username VARCHAR(200) COLLATE utf8mb4_general_ci NOT NULL UNIQUE,name VARCHAR(200) NOT NULL,password VARCHAR(300) NOT NULL,pin VARCHAR(300),role VARCHAR(20) NOT NULL CHECK(role IN ('admin','accountant','cashier')),active BIGINT NOT NULL DEFAULT 1 CHECK(active IN (0,1)),failures BIGINT NOT NULL DEFAULT 0,locked_until VARCHAR(40)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE accounts(code VARCHAR(20) PRIMARY KEY,name VARCHAR(200) NOT NULL,type VARCHAR(20) NOT NULL CHECK(type IN ('asset','liability','equity','income','expense'))) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE contacts(id BIGINT PRIMARY KEY AUTO_INCREMENT,name VARCHAR(200) NOT NULL,kind VARCHAR(20) NOT NULL CHECK(kind IN ('customer','supplier')),phone VARCHAR(100) NOT NULL DEFAULT '',credit_limit BIGINT NOT NULL DEFAULT 0 CHECK(credit_limit>=0)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE warehouses(id BIGINT PRIMARY KEY AUTO_INCREMENT,name VARCHAR(200) COLLATE utf8mb4_general_ci NOT NULL UNIQUE,active BIGINT NOT NULL DEFAULT 1 CHECK(active IN(0,1))) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
INSERT INTO warehouses VALUES(1,'المستودع الرئيسي',1);
CREATE TABLE products(id BIGINT PRIMARY KEY AUTO_INCREMENT,name VARCHAR(200) NOT NULL,barcode VARCHAR(100) UNIQUE,category VARCHAR(100) NOT NULL DEFAULT '',unit VARCHAR(200) NOT NULL DEFAULT 'قطعة',price BIGINT NOT NULL CHECK(price>=0),stock BIGINT NOT NULL DEFAULT 0 CHECK(stock BETWEEN -9000000000000 AND 9000000000000),value BIGINT NOT NULL DEFAULT 0 CHECK(value BETWEEN -9000000000000 AND 9000000000000),minimum BIGINT NOT NULL DEFAULT 0 CHECK(minimum>=0),active BIGINT NOT NULL DEFAULT 1 CHECK(active IN (0,1)),kind VARCHAR(20) NOT NULL DEFAULT 'stock' CHECK(kind IN('stock','recipe','service','raw')),last_cost VARCHAR(64) NOT NULL DEFAULT '0',CHECK((stock>0 AND value>=0) OR (stock<0 AND value<=0) OR (stock=0 AND value=0)),CHECK(kind<>'service' OR (stock=0 AND value=0 AND minimum=0 AND last_cost='0'))) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE shifts(id BIGINT PRIMARY KEY AUTO_INCREMENT,user_id BIGINT NOT NULL,opened VARCHAR(40) NOT NULL,closed VARCHAR(40),opening BIGINT NOT NULL CHECK(opening>=0),expected BIGINT,actual BIGINT,note VARCHAR(2000) NOT NULL DEFAULT '',open_user BIGINT AS (CASE WHEN closed IS NULL THEN user_id END) STORED,UNIQUE KEY one_open_shift(open_user),FOREIGN KEY(user_id) REFERENCES users(id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE documents(id BIGINT PRIMARY KEY AUTO_INCREMENT,number VARCHAR(40) NOT NULL UNIQUE,kind VARCHAR(20) NOT NULL CHECK(kind IN ('sale','purchase')),date VARCHAR(40) NOT NULL,contact_id BIGINT,user_id BIGINT NOT NULL,shift_id BIGINT,net BIGINT NOT NULL CHECK(net>=0),tax BIGINT NOT NULL CHECK(tax>=0),total BIGINT NOT NULL CHECK(total>0),paid BIGINT NOT NULL CHECK(paid>=0),returned BIGINT NOT NULL DEFAULT 0 CHECK(returned>=0),note TEXT NOT NULL,request_key VARCHAR(200) NOT NULL UNIQUE,fingerprint VARCHAR(64) NOT NULL,warehouse_id BIGINT NOT NULL DEFAULT 1,deleted_at VARCHAR(40),CHECK(paid+returned<=total),FOREIGN KEY(contact_id) REFERENCES contacts(id),FOREIGN KEY(user_id) REFERENCES users(id),FOREIGN KEY(shift_id) REFERENCES shifts(id),FOREIGN KEY(warehouse_id) REFERENCES warehouses(id),INDEX ix_documents_date(date),INDEX ix_documents_contact(contact_id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE document_lines(id BIGINT PRIMARY KEY AUTO_INCREMENT,document_id BIGINT NOT NULL,product_id BIGINT NOT NULL,name VARCHAR(200) NOT NULL,qty BIGINT NOT NULL CHECK(qty>0),unit_price BIGINT NOT NULL CHECK(unit_price>=0),net BIGINT NOT NULL CHECK(net>=0),tax BIGINT NOT NULL CHECK(tax>=0),cost BIGINT NOT NULL CHECK(cost>=0),returned_qty BIGINT NOT NULL DEFAULT 0 CHECK(returned_qty>=0 AND returned_qty<=qty),is_recipe BIGINT NOT NULL DEFAULT 0 CHECK(is_recipe IN(0,1)),unit_name VARCHAR(200) NOT NULL DEFAULT '',unit_factor VARCHAR(64) NOT NULL DEFAULT '1',lot_code VARCHAR(100),expiry VARCHAR(10),FOREIGN KEY(document_id) REFERENCES documents(id),FOREIGN KEY(product_id) REFERENCES products(id),INDEX ix_lines_document(document_id),INDEX ix_lines_product(product_id,document_id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE journals(id BIGINT PRIMARY KEY AUTO_INCREMENT,date VARCHAR(40) NOT NULL,description TEXT NOT NULL,source VARCHAR(40) NOT NULL,document_id BIGINT,user_id BIGINT NOT NULL,reversal_of BIGINT UNIQUE,posted BIGINT NOT NULL DEFAULT 0 CHECK(posted IN(0,1)),created VARCHAR(40) NOT NULL,FOREIGN KEY(document_id) REFERENCES documents(id),FOREIGN KEY(user_id) REFERENCES users(id),FOREIGN KEY(reversal_of) REFERENCES journals(id),INDEX ix_journals_date_source(date,source,document_id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE journal_lines(id BIGINT PRIMARY KEY AUTO_INCREMENT,journal_id BIGINT NOT NULL,account VARCHAR(20) NOT NULL,contact_id BIGINT,debit BIGINT NOT NULL DEFAULT 0 CHECK(debit>=0),credit BIGINT NOT NULL DEFAULT 0 CHECK(credit>=0),CHECK((debit>0 AND credit=0) OR (credit>0 AND debit=0)),FOREIGN KEY(journal_id) REFERENCES journals(id),FOREIGN KEY(account) REFERENCES accounts(code),FOREIGN KEY(contact_id) REFERENCES contacts(id),INDEX ix_journal_account(account,journal_id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE held_sales(id BIGINT PRIMARY KEY AUTO_INCREMENT,name VARCHAR(200) NOT NULL,payload LONGTEXT NOT NULL,user_id BIGINT NOT NULL,created VARCHAR(40) NOT NULL,warehouse_id BIGINT NOT NULL DEFAULT 1,FOREIGN KEY(user_id) REFERENCES users(id),FOREIGN KEY(warehouse_id) REFERENCES warehouses(id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE audit(id BIGINT PRIMARY KEY AUTO_INCREMENT,user_id BIGINT,at VARCHAR(40) NOT NULL,action VARCHAR(100) NOT NULL,detail TEXT NOT NULL,FOREIGN KEY(user_id) REFERENCES users(id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE recipe_components(product_id BIGINT NOT NULL,ingredient_id BIGINT NOT NULL,qty BIGINT NOT NULL CHECK(qty>0),unit_name VARCHAR(200) NOT NULL DEFAULT '',unit_factor VARCHAR(64) NOT NULL DEFAULT '1',PRIMARY KEY(product_id,ingredient_id),CHECK(product_id<>ingredient_id),FOREIGN KEY(product_id) REFERENCES products(id),FOREIGN KEY(ingredient_id) REFERENCES products(id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE user_preferences(user_id BIGINT NOT NULL,`key` VARCHAR(100) NOT NULL,value TEXT NOT NULL,PRIMARY KEY(user_id,`key`),FOREIGN KEY(user_id) REFERENCES users(id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE sale_consumptions(id BIGINT PRIMARY KEY AUTO_INCREMENT,line_id BIGINT NOT NULL,product_id BIGINT NOT NULL,qty BIGINT NOT NULL CHECK(qty>0),cost BIGINT NOT NULL CHECK(cost>=0),UNIQUE(line_id,product_id),FOREIGN KEY(line_id) REFERENCES document_lines(id),FOREIGN KEY(product_id) REFERENCES products(id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE product_units(product_id BIGINT NOT NULL,name VARCHAR(200) COLLATE utf8mb4_general_ci NOT NULL,factor VARCHAR(64) NOT NULL,purchase_default BIGINT NOT NULL DEFAULT 0,sale_default BIGINT NOT NULL DEFAULT 0,PRIMARY KEY(product_id,name),FOREIGN KEY(product_id) REFERENCES products(id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE product_barcodes(barcode VARCHAR(100) PRIMARY KEY,product_id BIGINT NOT NULL,is_primary BIGINT NOT NULL DEFAULT 0 CHECK(is_primary IN(0,1)),FOREIGN KEY(product_id) REFERENCES products(id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE price_lists(id BIGINT PRIMARY KEY AUTO_INCREMENT,name VARCHAR(200) COLLATE utf8mb4_general_ci NOT NULL UNIQUE,active BIGINT NOT NULL DEFAULT 1 CHECK(active IN(0,1))) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
INSERT INTO price_lists VALUES(1,'السعر الأساسي',1);
CREATE TABLE product_prices(product_id BIGINT NOT NULL,unit VARCHAR(200) COLLATE utf8mb4_general_ci NOT NULL,list_id BIGINT NOT NULL,price BIGINT NOT NULL CHECK(price>=0),PRIMARY KEY(product_id,unit,list_id),FOREIGN KEY(list_id) REFERENCES price_lists(id),FOREIGN KEY(product_id,unit) REFERENCES product_units(product_id,name)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE stock_lots(id BIGINT PRIMARY KEY AUTO_INCREMENT,product_id BIGINT NOT NULL,warehouse_id BIGINT NOT NULL,code VARCHAR(100) NOT NULL DEFAULT '',expiry VARCHAR(10),qty BIGINT NOT NULL DEFAULT 0 CHECK(qty BETWEEN -9000000000000 AND 9000000000000),UNIQUE(product_id,warehouse_id,code),FOREIGN KEY(product_id) REFERENCES products(id),FOREIGN KEY(warehouse_id) REFERENCES warehouses(id),INDEX ix_lots_available(product_id,warehouse_id,expiry)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE movements(id BIGINT PRIMARY KEY AUTO_INCREMENT,product_id BIGINT NOT NULL,document_id BIGINT,journal_id BIGINT,qty BIGINT NOT NULL,value BIGINT NOT NULL,date VARCHAR(40) NOT NULL,reason TEXT NOT NULL,warehouse_id BIGINT NOT NULL DEFAULT 1,record_order BIGINT NOT NULL DEFAULT 0,FOREIGN KEY(product_id) REFERENCES products(id),FOREIGN KEY(document_id) REFERENCES documents(id),FOREIGN KEY(journal_id) REFERENCES journals(id),FOREIGN KEY(warehouse_id) REFERENCES warehouses(id),INDEX ix_movements_product(product_id,date),UNIQUE INDEX ix_movements_record_order(record_order)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE stock_lot_movements(id BIGINT PRIMARY KEY AUTO_INCREMENT,movement_id BIGINT NOT NULL,lot_id BIGINT NOT NULL,line_id BIGINT,qty BIGINT NOT NULL,FOREIGN KEY(movement_id) REFERENCES movements(id),FOREIGN KEY(lot_id) REFERENCES stock_lots(id),FOREIGN KEY(line_id) REFERENCES document_lines(id),INDEX ix_lot_moves_line(line_id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE stock_counts(id BIGINT PRIMARY KEY AUTO_INCREMENT,warehouse_id BIGINT NOT NULL,date VARCHAR(40) NOT NULL,user_id BIGINT NOT NULL,reason TEXT NOT NULL,opening BIGINT NOT NULL DEFAULT 0 CHECK(opening IN(0,1)),FOREIGN KEY(warehouse_id) REFERENCES warehouses(id),FOREIGN KEY(user_id) REFERENCES users(id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE stock_count_lines(id BIGINT PRIMARY KEY AUTO_INCREMENT,count_id BIGINT NOT NULL,lot_id BIGINT NOT NULL,expected BIGINT NOT NULL,actual BIGINT NOT NULL CHECK(actual>=0),cost VARCHAR(64) NOT NULL,FOREIGN KEY(count_id) REFERENCES stock_counts(id),FOREIGN KEY(lot_id) REFERENCES stock_lots(id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE stock_transfers(id BIGINT PRIMARY KEY AUTO_INCREMENT,source_id BIGINT NOT NULL,destination_id BIGINT NOT NULL,date VARCHAR(40) NOT NULL,user_id BIGINT NOT NULL,reason TEXT NOT NULL,CHECK(source_id<>destination_id),FOREIGN KEY(source_id) REFERENCES warehouses(id),FOREIGN KEY(destination_id) REFERENCES warehouses(id),FOREIGN KEY(user_id) REFERENCES users(id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE fixed_assets(id BIGINT PRIMARY KEY AUTO_INCREMENT,name VARCHAR(200) NOT NULL,category VARCHAR(100) NOT NULL DEFAULT '',cost BIGINT NOT NULL CHECK(cost>0),purchased VARCHAR(10) NOT NULL,life_months BIGINT NOT NULL CHECK(life_months BETWEEN 1 AND 1200),method VARCHAR(20) NOT NULL CHECK(method IN('straight','declining')),residual BIGINT NOT NULL DEFAULT 0 CHECK(residual>=0 AND residual<cost),acquisition_journal BIGINT NOT NULL,active BIGINT NOT NULL DEFAULT 1 CHECK(active IN(0,1)),note VARCHAR(500) NOT NULL DEFAULT '',FOREIGN KEY(acquisition_journal) REFERENCES journals(id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE asset_depreciation(id BIGINT PRIMARY KEY AUTO_INCREMENT,asset_id BIGINT NOT NULL,period BIGINT NOT NULL CHECK(period>0),due VARCHAR(10) NOT NULL,amount BIGINT NOT NULL CHECK(amount>0),journal_id BIGINT NOT NULL,UNIQUE(asset_id,period),FOREIGN KEY(asset_id) REFERENCES fixed_assets(id),FOREIGN KEY(journal_id) REFERENCES journals(id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE line_analytics(line_id BIGINT PRIMARY KEY,category VARCHAR(100) NOT NULL,kind VARCHAR(20) NOT NULL,discount BIGINT NOT NULL CHECK(discount>=0),cost_known BIGINT NOT NULL CHECK(cost_known IN(0,1)),FOREIGN KEY(line_id) REFERENCES document_lines(id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE `returns`(id BIGINT PRIMARY KEY AUTO_INCREMENT,document_id BIGINT NOT NULL,journal_id BIGINT,date VARCHAR(40) NOT NULL,total BIGINT NOT NULL CHECK(total>=0),reason TEXT NOT NULL,FOREIGN KEY(document_id) REFERENCES documents(id),FOREIGN KEY(journal_id) REFERENCES journals(id),INDEX ix_returns_date(date,document_id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE return_line_analytics(return_id BIGINT NOT NULL,line_id BIGINT NOT NULL,qty BIGINT NOT NULL CHECK(qty>0),net BIGINT NOT NULL CHECK(net>=0),tax BIGINT NOT NULL CHECK(tax>=0),cost BIGINT NOT NULL CHECK(cost>=0),PRIMARY KEY(return_id,line_id),FOREIGN KEY(return_id) REFERENCES `returns`(id),FOREIGN KEY(line_id) REFERENCES document_lines(id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE deleted_document_requests(request_key VARCHAR(200) PRIMARY KEY,deleted_at VARCHAR(40) NOT NULL) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE stock_count_checkpoints(count_id BIGINT PRIMARY KEY,movement_id BIGINT,FOREIGN KEY(count_id) REFERENCES stock_counts(id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE currency_rates(code VARCHAR(3) PRIMARY KEY,rate VARCHAR(64) NOT NULL,updated VARCHAR(40) NOT NULL) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE payments(id BIGINT PRIMARY KEY AUTO_INCREMENT,document_id BIGINT,journal_id BIGINT NOT NULL,shift_id BIGINT,method VARCHAR(10) NOT NULL CHECK(method IN('cash','card')),amount BIGINT NOT NULL,currency VARCHAR(3) NOT NULL CHECK(CHAR_LENGTH(currency)=3),foreign_amount VARCHAR(64) NOT NULL,rate VARCHAR(64) NOT NULL,date VARCHAR(40) NOT NULL,is_change BIGINT NOT NULL DEFAULT 0 CHECK(is_change IN(0,1)),FOREIGN KEY(document_id) REFERENCES documents(id),FOREIGN KEY(journal_id) REFERENCES journals(id),FOREIGN KEY(shift_id) REFERENCES shifts(id),INDEX ix_payments_shift(shift_id),INDEX ix_payments_document_date(document_id,date)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE shift_cash_counts(shift_id BIGINT NOT NULL,stage VARCHAR(10) NOT NULL CHECK(stage IN('opening','actual')),currency VARCHAR(3) NOT NULL CHECK(CHAR_LENGTH(currency)=3),foreign_amount VARCHAR(64) NOT NULL,rate VARCHAR(64) NOT NULL,PRIMARY KEY(shift_id,stage,currency),FOREIGN KEY(shift_id) REFERENCES shifts(id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE manual_journal_entries(id BIGINT PRIMARY KEY AUTO_INCREMENT,revision BIGINT NOT NULL CHECK(revision>0),date VARCHAR(10) NOT NULL,description TEXT NOT NULL,lines_json LONGTEXT NOT NULL,copy_description BIGINT NOT NULL CHECK(copy_description IN(0,1)),user_id BIGINT NOT NULL,updated VARCHAR(40) NOT NULL,total_debit BIGINT NOT NULL CHECK(total_debit>=0),total_credit BIGINT NOT NULL CHECK(total_credit>=0),journal_id BIGINT UNIQUE,FOREIGN KEY(user_id) REFERENCES users(id),FOREIGN KEY(journal_id) REFERENCES journals(id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
CREATE TABLE journal_line_details(line_id BIGINT PRIMARY KEY,currency VARCHAR(3) NOT NULL CHECK(CHAR_LENGTH(currency)=3),rate VARCHAR(64) NOT NULL,original_debit VARCHAR(64) NOT NULL,original_credit VARCHAR(64) NOT NULL,note TEXT NOT NULL,FOREIGN KEY(line_id) REFERENCES journal_lines(id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin;
""";

    /// <summary>
    /// The SQLite triggers as MySQL triggers; each refusal is SIGNAL SQLSTATE '45000' (error 1644),
    /// and deletions of an invoice's rows are allowed while @bravivia_deleting_invoice names it.
    /// </summary>
    static readonly string[] MySqlTriggers =
    [
        "CREATE TRIGGER journals_before_update BEFORE UPDATE ON journals FOR EACH ROW BEGIN IF OLD.posted=1 THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='posted journal is immutable'; END IF; IF NEW.posted=1 AND ((SELECT COUNT(*) FROM journal_lines WHERE journal_id=NEW.id)<2 OR (SELECT COALESCE(SUM(debit-credit),0) FROM journal_lines WHERE journal_id=NEW.id)<>0) THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='unbalanced journal'; END IF; END",
        "CREATE TRIGGER journals_before_delete BEFORE DELETE ON journals FOR EACH ROW BEGIN IF OLD.posted=1 AND COALESCE(OLD.document_id,0)<>COALESCE(@bravivia_deleting_invoice,0) THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='posted journal is immutable'; END IF; END",
        "CREATE TRIGGER journal_lines_before_insert BEFORE INSERT ON journal_lines FOR EACH ROW BEGIN IF (SELECT posted FROM journals WHERE id=NEW.journal_id)=1 THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='posted journal is immutable'; END IF; END",
        "CREATE TRIGGER journal_lines_before_update BEFORE UPDATE ON journal_lines FOR EACH ROW BEGIN IF (SELECT posted FROM journals WHERE id=OLD.journal_id)=1 OR (SELECT posted FROM journals WHERE id=NEW.journal_id)=1 THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='posted journal is immutable'; END IF; END",
        "CREATE TRIGGER journal_lines_before_delete BEFORE DELETE ON journal_lines FOR EACH ROW BEGIN IF (SELECT posted=1 AND COALESCE(document_id,0)<>COALESCE(@bravivia_deleting_invoice,0) FROM journals WHERE id=OLD.journal_id) THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='posted journal is immutable'; END IF; END",
        "CREATE TRIGGER audit_before_update BEFORE UPDATE ON audit FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='audit is immutable'",
        "CREATE TRIGGER audit_before_delete BEFORE DELETE ON audit FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='audit is immutable'",
        "CREATE TRIGGER sale_consumptions_before_update BEFORE UPDATE ON sale_consumptions FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='sale consumption is immutable'",
        "CREATE TRIGGER sale_consumptions_before_delete BEFORE DELETE ON sale_consumptions FOR EACH ROW BEGIN IF (SELECT document_id FROM document_lines WHERE id=OLD.line_id)<>COALESCE(@bravivia_deleting_invoice,0) THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='sale consumption is immutable'; END IF; END",
        "CREATE TRIGGER stock_lot_movements_before_update BEFORE UPDATE ON stock_lot_movements FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='lot movement is immutable'",
        "CREATE TRIGGER stock_lot_movements_before_delete BEFORE DELETE ON stock_lot_movements FOR EACH ROW BEGIN IF (SELECT COALESCE(document_id,0) FROM movements WHERE id=OLD.movement_id)<>COALESCE(@bravivia_deleting_invoice,0) THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='lot movement is immutable'; END IF; END",
        "CREATE TRIGGER stock_count_lines_before_update BEFORE UPDATE ON stock_count_lines FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='stock count is immutable'",
        "CREATE TRIGGER stock_count_lines_before_delete BEFORE DELETE ON stock_count_lines FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='stock count is immutable'",
        "CREATE TRIGGER fixed_assets_before_update BEFORE UPDATE ON fixed_assets FOR EACH ROW BEGIN IF NOT(NEW.cost<=>OLD.cost AND NEW.purchased<=>OLD.purchased AND NEW.life_months<=>OLD.life_months AND NEW.method<=>OLD.method AND NEW.residual<=>OLD.residual AND NEW.acquisition_journal<=>OLD.acquisition_journal) THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='asset basis is immutable'; END IF; END",
        "CREATE TRIGGER fixed_assets_before_delete BEFORE DELETE ON fixed_assets FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='asset history is immutable'",
        "CREATE TRIGGER asset_depreciation_before_update BEFORE UPDATE ON asset_depreciation FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='depreciation is immutable'",
        "CREATE TRIGGER asset_depreciation_before_delete BEFORE DELETE ON asset_depreciation FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='depreciation is immutable'",
        "CREATE TRIGGER line_analytics_before_update BEFORE UPDATE ON line_analytics FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='sale analytics is immutable'",
        "CREATE TRIGGER line_analytics_before_delete BEFORE DELETE ON line_analytics FOR EACH ROW BEGIN IF (SELECT document_id FROM document_lines WHERE id=OLD.line_id)<>COALESCE(@bravivia_deleting_invoice,0) THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='sale analytics is immutable'; END IF; END",
        "CREATE TRIGGER return_line_analytics_before_update BEFORE UPDATE ON return_line_analytics FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='return analytics is immutable'",
        "CREATE TRIGGER return_line_analytics_before_delete BEFORE DELETE ON return_line_analytics FOR EACH ROW BEGIN IF (SELECT document_id FROM `returns` WHERE id=OLD.return_id)<>COALESCE(@bravivia_deleting_invoice,0) THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='return analytics is immutable'; END IF; END",
        "CREATE TRIGGER movements_before_update BEFORE UPDATE ON movements FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='movement is immutable'",
        "CREATE TRIGGER movements_before_delete BEFORE DELETE ON movements FOR EACH ROW BEGIN IF COALESCE(OLD.document_id,0)<>COALESCE(@bravivia_deleting_invoice,0) THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='movement is immutable'; END IF; END",
        "CREATE TRIGGER shift_cash_counts_before_update BEFORE UPDATE ON shift_cash_counts FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='shift cash count is immutable'",
        "CREATE TRIGGER shift_cash_counts_before_delete BEFORE DELETE ON shift_cash_counts FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='shift cash count is immutable'",
        "CREATE TRIGGER manual_journal_entries_before_update BEFORE UPDATE ON manual_journal_entries FOR EACH ROW BEGIN IF OLD.journal_id IS NOT NULL THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='posted journal entry is immutable'; END IF; END",
        "CREATE TRIGGER manual_journal_entries_before_delete BEFORE DELETE ON manual_journal_entries FOR EACH ROW BEGIN IF OLD.journal_id IS NOT NULL THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='posted journal entry is immutable'; END IF; END",
        "CREATE TRIGGER journal_line_details_before_insert BEFORE INSERT ON journal_line_details FOR EACH ROW BEGIN IF (SELECT j.posted FROM journal_lines l JOIN journals j ON j.id=l.journal_id WHERE l.id=NEW.line_id)=1 THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='posted journal metadata is immutable'; END IF; END",
        "CREATE TRIGGER journal_line_details_before_update BEFORE UPDATE ON journal_line_details FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='journal currency metadata is immutable'",
        "CREATE TRIGGER journal_line_details_before_delete BEFORE DELETE ON journal_line_details FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='journal currency metadata is immutable'",
    ];
}
