/*
 * Builds shift cash reports from the shift, cash-count and cash-payment tables, projects them into
 * a single-currency table, exports the live MySQL data into a verified SQLite backup file, and
 * forks a snapshot into a separate company database. ReadShiftCashReports produces typed
 * per-currency balances, and ShiftsInCurrency converts and sums them per shift.
 * ExportMySqlSnapshot builds a new file through Create, trims its schema down to the requested
 * version, and copies every table inside nested transactions. CreateStandaloneFork never writes
 * the source: it works on a temporary copy and only moves it into place after its checks pass.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using ZXing;
using ZXing.Common;

namespace Bravivia.Core;

public sealed partial class Store : IDisposable
{
    /// <summary>
    /// True only when the underlying connection is a MySqlConnection.
    /// </summary>
    public bool IsMySql => _db is MySqlConnection;
    public long QueryCount { get; private set; }

    public string Path { get; }
    public Session? User { get; private set; }
    /// <summary>
    /// Read from settings on every access, so a changed setting shows up at once; it is also the
    /// base currency used for the stored shift totals.
    /// </summary>
    public string Currency => Setting("currency");
    public string Company => Setting("company");
    /// <summary>
    /// When SyncTimestamp holds a value, it replaces the clock. Otherwise the current UTC time is
    /// written in round-trip "O" format.
    /// </summary>
    public static string Now => SyncTimestamp.Value ?? DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
    /// <summary>
    /// Falls back to the local calendar date as yyyy-MM-dd when SyncDate is empty.
    /// </summary>
    public static string Today => SyncDate.Value ?? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null id reads every shift the current user may see.
    /// </summary>
    public IReadOnlyList<ShiftCashReport> ShiftCashReports() => ReadShiftCashReports(null);

    /// <summary>
    /// Each of the three queries passes the same three parameters. A cashier sees only their own
    /// shifts, while any other role sees all of them. A null shiftId makes the id condition true
    /// for every row.
    /// </summary>
    private IReadOnlyList<ShiftCashReport> ReadShiftCashReports(long? shiftId)
    {
        var user = Need();
        var values = new (string, object?)[] { ("role", user.Role), ("user", user.Id), ("id", shiftId) };
        var shifts = Table("SELECT s.*,u.name AS user_name FROM shifts s JOIN users u ON u.id=s.user_id WHERE ($role<>'cashier' OR s.user_id=$user) AND ($id IS NULL OR s.id=$id) ORDER BY s.id DESC", values);
        // Cash counts and cash payments are grouped by shift once, so the loop does lookups
        // instead of running one query per shift.
        var counts = Table("SELECT c.* FROM shift_cash_counts c JOIN shifts s ON s.id=c.shift_id WHERE ($role<>'cashier' OR s.user_id=$user) AND ($id IS NULL OR s.id=$id)", values).Rows.Cast<DataRow>().ToLookup(r => (long)r["shift_id"]);
        var cash = Table("SELECT p.shift_id,p.currency,p.foreign_amount FROM payments p JOIN shifts s ON s.id=p.shift_id WHERE p.method='cash' AND ($role<>'cashier' OR s.user_id=$user) AND ($id IS NULL OR s.id=$id)", values).Rows.Cast<DataRow>().ToLookup(r => (long)r["shift_id"]);
        var reports = new List<ShiftCashReport>();
        foreach (DataRow shift in shifts.Rows)
        {
            // Shift rows are newest first, as the query orders by id descending.
            long id = (long)shift["id"], opening = (long)shift["opening"];
            // A DBNull actual becomes null, and a null closed marks a shift that is still open.
            long? actual = shift["actual"] is DBNull ? null : (long)shift["actual"];
            string? closed = shift["closed"] is DBNull ? null : (string)shift["closed"];
            // Each count row carries a stage. Opening and actual counts are keyed by currency, and
            // a second row for the same currency and stage would make ToDictionary throw.
            var openCounts = counts[id].Where(r => (string)r["stage"] == "opening").ToDictionary(r => (string)r["currency"], r => new ShiftCashCount((string)r["currency"], InvariantDecimal(r["foreign_amount"]), InvariantDecimal(r["rate"])));
            var actualCounts = counts[id].Where(r => (string)r["stage"] == "actual").ToDictionary(r => (string)r["currency"], r => new ShiftCashCount((string)r["currency"], InvariantDecimal(r["foreign_amount"]), InvariantDecimal(r["rate"])));
            // Movement is the sum of cash payment amounts per currency. For example, payments of
            // 30 and -10 in one currency give 20.
            var movement = cash[id].GroupBy(r => (string)r["currency"]).ToDictionary(g => g.Key, g => g.Sum(r => InvariantDecimal(r["foreign_amount"])));
            // An opening total of zero counts as known even with no count rows, since nothing was
            // there to count.
            bool openingKnown = openCounts.Count > 0 || opening == 0;
            // Actual counts are only trusted once the shift is closed.
            bool actualKnown = closed is not null && (actualCounts.Count > 0 || actual == 0);
            var rows = new List<ShiftCashBalance>();
            // The base currency is always listed, even with no counts or payments. Currencies are
            // de-duplicated and sorted ordinally.
            foreach (var currency in openCounts.Keys.Concat(actualCounts.Keys).Concat(movement.Keys).Append(Currency).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
            {
                // With a known opening, a currency that has no count row starts at 0. With an
                // unknown opening, the amount is null.
                decimal? openingAmount = openingKnown ? openCounts.GetValueOrDefault(currency)?.Amount ?? 0 : null;
                decimal expected = movement.GetValueOrDefault(currency);
                // A null opening makes the expected amount null through lifted addition. For
                // example, an opening of 100 plus a movement of 20 gives 120, and an actual count
                // of 115 then yields a difference of -5.
                decimal? expectedAmount = openingAmount + expected;
                decimal? actualAmount = actualKnown ? actualCounts.GetValueOrDefault(currency)?.Amount ?? 0 : null;
                rows.Add(new ShiftCashBalance(currency, openingAmount, expected, expectedAmount, actualAmount, actualAmount - expectedAmount, openCounts.GetValueOrDefault(currency)?.Rate, actualCounts.GetValueOrDefault(currency)?.Rate));
            }
            reports.Add(new ShiftCashReport(id, (string)shift["user_name"], (string)shift["opened"], closed, (string)shift["note"], opening, shift["expected"] is DBNull ? null : (long)shift["expected"], actual, openingKnown, actualKnown, rows));
        }
        return reports;
    }

    // The structured report keeps exact minor units and nested per-currency
    // balances.  Spreadsheet projections are derived from this typed model at
    // the application edge, never the other way around.
    public DataTable ShiftsInCurrency(string currency)
    {
        // Its result is not used. The call runs before any column is built.
        CurrencyCatalog.Get(currency);
        var rates = CurrencyRates();
        var table = new DataTable();
        table.Columns.Add("الرقم", typeof(long));
        foreach (var column in new[] { "المستخدم", "الفتح", "الإغلاق" }) table.Columns.Add(column, typeof(string));
        foreach (var column in new[] { "الافتتاحي", "المتوقع", "الفعلي", "الفرق" }) table.Columns.Add(column, typeof(decimal));
        table.Columns.Add("دقة العد", typeof(string));
        table.Columns.Add("ملاحظة", typeof(string));
        foreach (var shift in ShiftCashReports())
        {
            // Currencies missing from the current rate table fall back to the shift's own opening
            // rates as the snapshot for conversion. The estimated flag is set when an estimate had
            // to be used.
            var snapshot = shift.Currencies.Where(c => !rates.ContainsKey(c.Currency)).ToDictionary(c => c.Currency, c => c.OpeningRate ?? 0m);
            var estimated = false;
            // Sums the chosen per-currency amount after converting each one. A conversion that
            // returns null adds 0, and estimated is passed by reference so any conversion can set
            // it for the whole shift.
            decimal Sum(Func<ShiftCashBalance, decimal?> amount) => Smallest(currency, shift.Currencies.Sum(c => ShiftCashConversion.ConvertedShiftBalance(amount(c), c.Currency, currency, snapshot, rates, ref estimated) ?? 0m));
            // Stored base-currency totals are converted into the report currency as well.
            decimal ConvertBaseTotal(long amount) => Smallest(currency, ShiftCashConversion.ConvertedShiftBalance(Money.Major(amount, Currency), Currency, currency, snapshot, rates, ref estimated) ?? 0m);
            // When opening counts are missing, the stored base-currency opening total is used
            // instead of per-currency amounts.
            decimal opening = shift.OpeningCountsKnown ? Sum(c => c.Opening) : ConvertBaseTotal(shift.OpeningBase);
            // Expected falls back in order: per-currency sums, then the stored base expected
            // total, then the opening plus converted movements.
            decimal expected = shift.OpeningCountsKnown ? Sum(c => c.Expected) : shift.ExpectedBase is long e ? ConvertBaseTotal(e) : opening + Sum(c => c.Movements);
            // An open shift has no actual amount. A closed shift without counts or a stored base
            // total also stays null.
            decimal? actual = shift.Closed is null ? null : shift.ActualCountsKnown ? Sum(c => c.Actual) : shift.ActualBase is long a ? ConvertBaseTotal(a) : null;
            // Per-currency differences are summed only when both counts are known. Otherwise the
            // difference is actual minus expected, which stays null when actual is null.
            decimal? difference = shift.Closed is null ? null : shift.OpeningCountsKnown && shift.ActualCountsKnown ? Sum(c => c.Difference) : actual - expected;
            // The estimate label is used if any conversion was estimated, the opening counts are
            // missing, or a closed shift lacks actual counts.
            table.Rows.Add(shift.Id, shift.User, shift.Opened, shift.Closed ?? "مفتوحة", WithoutTrailingZeros(opening), WithoutTrailingZeros(expected), actual is null ? DBNull.Value : WithoutTrailingZeros(actual.Value), difference is null ? DBNull.Value : WithoutTrailingZeros(difference.Value), estimated || !shift.OpeningCountsKnown || shift.Closed is not null && !shift.ActualCountsKnown ? "تقديري — العد الأصلي أو سعر الفترة غير متاح" : "عدّ أصلي حسب العملة", shift.Note);
        }
        return table;
    }

    /// <summary>
    /// Runs the operation through Atomic on this store, so every read inside it shares one
    /// transaction.
    /// </summary>
    internal T WithConsistentDatabase<T>(Func<T> operation)
    {
        return Atomic(operation);
    }
    /// <summary>
    /// Writes the live data into a new SQLite file at target, shaped as schema sourceVersion, which
    /// defaults to the current version. Versions below 12 or above the current one are refused.
    /// </summary>
    internal void ExportMySqlSnapshot(string target, int sourceVersion = DatabaseSchemaVersion)
    {
        var started = false;
        try
        {
            // Audit snapshots retain their exact source ordinal and row contents;
            // the production upgrade path deliberately is not used for export.
            if (sourceVersion is < 12 or > DatabaseSchemaVersion)
                throw new BusinessException("Unsupported snapshot schema version.");
            if (sourceVersion < DatabaseSchemaVersion)
            {
                // Older schemas lack these tables, so an export that would silently drop rows from
                // them is refused. Empty tables are allowed.
                foreach (var late in new[] { "manual_journal_entries", "journal_line_details" })
                {
                    if (ScalarLong("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema=DATABASE() AND table_name=$name", ("name", late)) > 0
                        && ScalarLong("SELECT COUNT(*) FROM " + late) > 0)
                        throw new BusinessException("Original journal drafts or currency details cannot be discarded from an older-schema snapshot.");
                }
            }
            // Versions below 14 have no cash-count table, and the same rule applies to it.
            if (sourceVersion < 14 && ScalarLong("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema=DATABASE() AND table_name='shift_cash_counts'") > 0
                && ScalarLong("SELECT COUNT(*) FROM shift_cash_counts") > 0)
                throw new BusinessException("Unpublished cash-count records require administrator review before exporting an older schema.");
            // Create refuses an existing file and removes its own partial one, so only a file it
            // made is deleted below.
            var create = Create(target, "Backup", Currency, "backup", Guid.NewGuid().ToString("N"));
            started = true;
            try
            {
                // Create makes a current-schema file. These steps drop what the older version
                // lacked and restamp user_version so the file matches sourceVersion.
                if (sourceVersion < DatabaseSchemaVersion)
                    create.Execute("DROP TABLE journal_line_details;DROP TABLE manual_journal_entries;PRAGMA user_version=" + sourceVersion);
                if (sourceVersion < 14)
                    create.Execute("DROP TABLE shift_cash_counts;PRAGMA user_version=" + sourceVersion);
                if (sourceVersion == 12) create.Execute("DROP INDEX ix_movements_record_order;ALTER TABLE movements DROP COLUMN record_order;PRAGMA user_version=12");
                // With foreign keys off, tables can be cleared and filled in any order.
                create.Execute("PRAGMA foreign_keys=OFF");
                var tables = create.Table("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'").Rows.Cast<DataRow>().Select(r => (string)r[0]).ToList();
                var triggers = create.Table("SELECT name,sql FROM sqlite_master WHERE type='trigger'").Rows.Cast<DataRow>().Select(r => ((string)r[0], (string)r[1])).ToList();
                // Triggers are dropped so the copied rows go in verbatim, without trigger side
                // effects. They are recreated from their stored SQL after the copy.
                foreach (var (name, _) in triggers) create.Execute("DROP TRIGGER `" + name + "`");
                // Copy a consistent live snapshot but stamp only the clone.
                WithConsistentDatabase(() => create.Atomic(() =>
                {
                    // Clears any rows the new file already holds, so only source rows remain.
                    foreach (var table in tables) create.Execute("DELETE FROM `" + table + "`");
                    foreach (var table in tables)
                    {
                        // The column list comes from the clone. Only columns that exist in the
                        // trimmed schema are read from the source, in the same order, so row[i]
                        // lines up with parameter $p{i}.
                        var columns = create.Table("SELECT name FROM pragma_table_info($table)", ("table", table)).Rows.Cast<DataRow>().Select(r => (string)r["name"]).ToArray();
                        foreach (DataRow row in Table("SELECT " + string.Join(",", columns.Select(c => "`" + c + "`")) + " FROM `" + table + "`").Rows)
                            create.Execute("INSERT INTO `" + table + "`(" + string.Join(",", columns.Select(c => "`" + c + "`")) + ") VALUES(" + string.Join(",", columns.Select((c, i) => "$p" + i)) + ")", columns.Select((c, i) => ("p" + i, row[i] is DBNull ? null : row[i])).ToArray());
                    }
                    foreach (var (_, sql) in triggers) create.Execute(sql);
                    return 0;
                }));
                // The checks run after foreign keys are re-enabled. Any violation or a non-"ok"
                // integrity result aborts the export, and the catch then deletes the files.
                create.Execute("PRAGMA foreign_keys=ON");
                if (create.Table("PRAGMA foreign_key_check").Rows.Count > 0 || !object.Equals(create.Scalar("PRAGMA integrity_check"), "ok")) throw new BusinessException("Snapshot verification failed.");
                // Truncating the WAL folds all pages into the main file, so the .db file alone
                // holds the snapshot.
                create.Execute("PRAGMA wal_checkpoint(TRUNCATE)");
            }
            finally { if (create is not null) create.Dispose(); }
        }
        catch
        {
            // Never expose a partially written snapshot.
            if (started) foreach (var suffix in new[] { "", "-wal", "-shm" }) File.Delete(target + suffix);
            throw;
        }
    }

    // The fork copies into a private file with pooling disabled, verifies it,
    // and publishes it by a move that never replaces an existing file.
    public static StandaloneForkResult CreateStandaloneFork(string sourceSnapshot, string targetDatabasePath, string administratorUsername, string password)
    {
        // Both paths are made absolute, so the equality check compares real locations ignoring
        // case.
        string source = System.IO.Path.GetFullPath(sourceSnapshot), target = System.IO.Path.GetFullPath(targetDatabasePath);
        if (!System.IO.Path.GetExtension(target).Equals(".db", StringComparison.OrdinalIgnoreCase)) throw new BusinessException("The independent company destination must be a new .db file, not a backup snapshot.");
        if (source.Equals(target, StringComparison.OrdinalIgnoreCase) || File.Exists(target)) throw new BusinessException("Choose a new destination for the independent company; existing files are never replaced.");
        if (!File.Exists(source)) throw new BusinessException("The source snapshot does not exist.");
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
        // The temporary name sits beside the target with a unique suffix, so the final move stays
        // within one directory.
        string temp = target + "." + Guid.NewGuid().ToString("N") + ".forking";
        try
        {
            // Pooling is off so that disposing the connections releases the files, letting the
            // later move and deletes succeed. The source is opened read-only and copied with
            // SQLite's online backup.
            using (var input = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = source, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ConnectionString))
            using (var output = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temp, Pooling = false }.ConnectionString))
            { input.Open(); output.Open(); input.BackupDatabase(output); }
            string sourceIdentity, newIdentity;
            using (var copy = Open(temp))
            {
                // The login must succeed against the copy's own users, and the account must hold
                // the admin role, even if it is inactive.
                copy.Login(administratorUsername, password, requireActive: false);
                copy.Need("admin");
                // Any outbox row, in any state, stops the fork before anything is written.
                if (copy.ScalarLong("SELECT COUNT(*) FROM sync_outbox") != 0) throw new BusinessException("Synchronize or resolve every pending operation and conflict before creating an independent company. The source and its queue remain unchanged.");
                if (copy.SyncState("identity_refresh") == "1") throw new BusinessException("Refresh the company's authorized users before creating an independent company.");
                sourceIdentity = copy.DatabaseId; newIdentity = Guid.NewGuid().ToString("N");
                // Company creation and removal of the sharing settings happen in one transaction,
                // so a failure leaves the copy as it was.
                copy.Atomic(() =>
                {
                    // The conflict check is repeated inside the transaction and again after
                    // creation, because creating the company can itself raise new conflicts. A
                    // conflict is an outbox row in state 'conflict'.
                    if (copy.Table("SELECT 1 FROM sync_outbox WHERE state='conflict'").Rows.Count > 0 || copy.Table("SELECT 1 FROM sync_outbox").Rows.Count > 0) throw new BusinessException("Resolve every pending local operation and every non-renumber conflict before creating an independent company.");
                    copy.CreateCompanyFromExistingData(newIdentity);
                    if (copy.Table("SELECT 1 FROM sync_outbox WHERE state='conflict'").Rows.Count > 0) throw new BusinessException("Resolve every pending local operation and every non-renumber conflict before creating an independent company.");
                    copy.RemovePlatformSharingConfiguration();
                    return 0;
                });
                // Clears the in-memory sync links on this open store, so nothing left in it points
                // at the old shared company.
                copy._syncBinding = null; copy._syncServerTenant = null;
                // Beyond SQLite integrity and foreign keys, every reconciliation row and every
                // location reconciliation row must show a zero difference.
                if (!(object.Equals(copy.Scalar("PRAGMA integrity_check"), "ok") && copy.Table("PRAGMA foreign_key_check").Rows.Count == 0 && !copy.Reconciliation().Rows.Cast<DataRow>().Any(row => (long)row["الفرق"] != 0) && !copy.LocationReconciliation().Rows.Cast<DataRow>().Any(row => Convert.ToDecimal(row["الفرق"], CultureInfo.InvariantCulture) != 0)))
                    throw new BusinessException("Independent company verification failed; the source remains unchanged.");
                copy.Execute("PRAGMA wal_checkpoint(TRUNCATE)");
            }
            // The move fails if a file appeared at target after the earlier existence check, so
            // nothing is overwritten.
            File.Move(temp, target, overwrite: false);
            return new(target, sourceIdentity, newIdentity);
        }
        finally
        {
            // After a successful move, the temporary path no longer exists. File.Delete does not
            // throw for a missing file, so this cleanup only removes leftovers from a failed run.
            foreach (var suffix in new[] { "", "-wal", "-shm" }) File.Delete(temp + suffix);
        }
    }

}
