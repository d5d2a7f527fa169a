using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MySqlConnector;

namespace Bravivia.Core;

public sealed partial class Store : IDisposable
{
    public static Store Open(string path) => new(path, false);

    /// <summary>Read by the delete triggers through bravivia_deleting_invoice(); 0 outside a deletion.</summary>
    long _deletingInvoiceId;
    int _syncServerNamespace;
    readonly List<string> _syncReplayMutations = [];
    readonly HashSet<string> _syncReplayVersionKeys = new(StringComparer.Ordinal);

    /// <summary>
    /// Resumes the session of an account that was authenticated elsewhere: the actor of an uploaded
    /// operation the server publishes, or the user whose online session drives this replica's
    /// synchronization. The account must be active here.
    /// </summary>
    internal void ResumeAuthenticatedSession(long actorId)
    {
        var account = Table("SELECT username,name,role,active FROM users WHERE id=$id", ("id", actorId));
        if (account.Rows.Count != 1 || Convert.ToInt64(account.Rows[0]["active"], CultureInfo.InvariantCulture) != 1) throw new BusinessException("Sign in as the operation's actor before publishing it.");
        User = new Session(actorId, (string)account.Rows[0]["username"], (string)account.Rows[0]["name"], (string)account.Rows[0]["role"]);
        Need();
    }

    /// <summary>
    /// A synchronized account needs a positive id, a name, a known role and hashes in the
    /// iterations:salt:hash form that Passwords writes.
    /// </summary>
    static bool InvalidSyncIdentity(SyncIdentity identity)
    {
        static bool IsValidHash(string? value)
        {
            var parts = value?.Split(':');
            if (parts is not { Length: 3 } || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var iterations) || iterations < 1) return false;
            try { return Convert.FromBase64String(parts[1]).Length > 0 && Convert.FromBase64String(parts[2]).Length == 32; }
            catch (FormatException) { return false; }
        }
        return identity.Id <= 0 || string.IsNullOrWhiteSpace(identity.Username) || identity.Username.Trim().Length > 200 || string.IsNullOrWhiteSpace(identity.Name) || identity.Name.Length > 200
            || identity.Role is not ("admin" or "accountant" or "cashier") || !IsValidHash(identity.PasswordHash) || identity.PinHash is not null && !IsValidHash(identity.PinHash);
    }

    /// <summary>The copied company takes a database identity of its own.</summary>
    void CreateCompanyFromExistingData(string newDatabaseId)
    {
        if (!Guid.TryParse(newDatabaseId, out var id)) throw new BusinessException("Invalid company identity.");
        Execute("UPDATE settings SET value=$v WHERE key='database_id'", ("v", id.ToString("N")));
        Audit("company_forked", DatabaseId);
    }

    /// <summary>
    /// Drops the binding, cursors, feed and replay records that tied the file to its tenant and
    /// devices, so the copy neither uploads nor accepts the source's operations.
    /// </summary>
    void RemovePlatformSharingConfiguration()
    {
        foreach (var table in new[] { "sync_state", "sync_feed", "sync_applied", "sync_versions", "sync_sequences" }) Execute("DELETE FROM " + table);
    }

    /// <summary>The stored POS arrangement; a missing setting is an empty layout.</summary>
    public PosLayout GetPosLayout()
    {
        Need();
        var raw = Setting("pos_layout");
        return raw.Length == 0 ? new PosLayout([], []) : JsonSerializer.Deserialize<PosLayout>(raw) ?? new PosLayout([], []);
    }

    public void SavePosLayout(PosLayout layout)
    {
        using var _ = BeginSyncCommand(nameof(SavePosLayout), new { layout });
        Need("admin", "accountant");
        if (layout.Categories.Count > 10_000 || layout.Products.Count > 100_000 || layout.Categories.Any(c => c.Name is null || c.Name.Length > 100)
            || layout.Categories.Select(c => c.Name).Distinct(StringComparer.Ordinal).Count() != layout.Categories.Count || layout.Products.Select(p => p.Id).Distinct().Count() != layout.Products.Count)
            throw new BusinessException("ترتيب نقطة البيع غير صالح.");
        Atomic(() => { WritePosLayout(layout); Audit("pos_layout_saved", layout.Categories.Count + " | " + layout.Products.Count); return 0; });
    }

    void WritePosLayout(PosLayout layout) => Execute("INSERT INTO settings(key,value) VALUES('pos_layout',$v) ON CONFLICT(key) DO UPDATE SET value=excluded.value",
        ("v", JsonSerializer.Serialize(new PosLayout(layout.Categories.ToArray(), layout.Products.ToArray()))));

    /// <summary>A product keeps its place in the layout; one not yet placed goes last.</summary>
    public void SetProductPosVisibility(long id, bool visible)
    {
        using var _ = BeginSyncCommand(nameof(SetProductPosVisibility), new { id, visible });
        Need("admin", "accountant");
        Atomic(() =>
        {
            ProductById(id);
            var layout = GetPosLayout();
            var order = layout.Products.FirstOrDefault(p => p.Id == id)?.Order ?? (layout.Products.Count == 0 ? 0 : layout.Products.Max(p => p.Order) + 1);
            WritePosLayout(layout with { Products = layout.Products.Where(p => p.Id != id).Append(new PosProduct(id, order, visible)).ToArray() });
            Audit("product_pos_visibility", id.ToString(CultureInfo.InvariantCulture) + (visible ? " shown" : " hidden"));
            return 0;
        });
    }

    /// <summary>
    /// Like Journal, but each line also keeps its original currency, rate, amounts and note. The
    /// details are written while the journal is still unposted, since a trigger refuses them after.
    /// </summary>
    long PostCurrencyJournal(string date, string description, (JournalEntryLine Line, Posting Posting)[] rows, long? reversal = null)
    {
        if (rows.Length < 2 || rows.Sum(r => r.Posting.Debit - r.Posting.Credit) != 0) throw new BusinessException("القيد غير متوازن.");
        Execute("INSERT INTO journals(date,description,source,document_id,user_id,reversal_of,created) VALUES($d,$s,'manual',NULL,$u,$r,$t)",
            ("d", date), ("s", description), ("u", Need().Id), ("r", reversal), ("t", Now));
        var journal = Id;
        foreach (var (line, posting) in rows)
        {
            Execute("INSERT INTO journal_lines(journal_id,account,contact_id,debit,credit) VALUES($j,$a,NULL,$d,$c)", ("j", journal), ("a", posting.Account), ("d", posting.Debit), ("c", posting.Credit));
            Execute("INSERT INTO journal_line_details(line_id,currency,rate,original_debit,original_credit,note) VALUES($l,$c,$r,$d,$k,$n)", ("l", Id), ("c", line.Currency),
                ("r", line.Rate.ToString(CultureInfo.InvariantCulture)), ("d", line.Debit.ToString(CultureInfo.InvariantCulture)), ("k", line.Credit.ToString(CultureInfo.InvariantCulture)), ("n", line.Note));
        }
        Execute("UPDATE journals SET posted=1 WHERE id=$id", ("id", journal));
        RegisterManualCash(journal, rows.Select(r => r.Posting).ToList(), date);
        return journal;
    }

    /// <summary>
    /// A journal posted with currency details is reversed with its details swapped too; any other
    /// journal returns null and takes the ordinary reversal.
    /// </summary>
    long? ReverseCurrencyJournal(long id, string reason)
    {
        var rows = Table("SELECT l.account,l.debit,l.credit,d.currency,d.rate,d.original_debit,d.original_credit,d.note FROM journal_lines l JOIN journal_line_details d ON d.line_id=l.id WHERE l.journal_id=$id ORDER BY l.id", ("id", id)).Rows.Cast<DataRow>()
            .Select(r => (new JournalEntryLine((string)r["account"], (string)r["currency"], InvariantDecimal(r["rate"]), InvariantDecimal(r["original_credit"]), InvariantDecimal(r["original_debit"]), (string)r["note"]), new Posting((string)r["account"], (long)r["credit"], (long)r["debit"]))).ToArray();
        if (rows.Length == 0) return null;
        var reversal = PostCurrencyJournal(CheckDate(null), reason, rows, id);
        Audit("journal_reversal", $"{id} -> {reversal}");
        return reversal;
    }

    /// <summary>Drops trailing zeros, so 5.00 shows as 5.</summary>
    static decimal WithoutTrailingZeros(decimal value) => value / 1.0000000000000000000000000000m;
    static decimal Smallest(string currency, decimal value) => decimal.Round(value, CurrencyCatalog.Get(currency).MinorDigits, MidpointRounding.AwayFromZero);
}

/// <summary>Conversions for the shift cash report.</summary>
internal static class ShiftCashConversion
{
    /// <summary>
    /// Rates are base currency per unit. A currency missing from the current rates takes the rate
    /// recorded with the shift, and the result is then flagged as an estimate; with neither, the
    /// amount cannot be converted.
    /// </summary>
    internal static decimal? ConvertedShiftBalance(decimal? amount, string currency, string target, Dictionary<string, decimal> snapshot, IReadOnlyDictionary<string, decimal> rates, ref bool estimated)
    {
        if (amount is null || currency == target) return amount;
        decimal? Rate(string code, ref bool estimate)
        {
            if (rates.TryGetValue(code, out var rate) && rate > 0) return rate;
            estimate = true;
            return snapshot.TryGetValue(code, out var recorded) && recorded > 0 ? recorded : null;
        }
        return Rate(currency, ref estimated) is decimal from && Rate(target, ref estimated) is decimal to ? amount * from / to : null;
    }
}

/// <summary>
/// Carries a command's serialized result, version, and whether it was replayed.
/// </summary>
internal sealed record ApplicationCommandReceipt(string ResultJson, long Version, bool Replayed);
