/*
 * Implements the store's settings, posting, stock, cash-shift, held-sale and synchronized-identity
 * operations on one local database. Most public writes open a BeginSyncCommand scope with their
 * arguments, check the caller's role through Need, then do their database writes and Audit inside
 * Atomic. Postings go through CheckDate, which fixes the date, and Journal, which enforces
 * balance. The identity methods share User, _syncBinding and the _syncReplay flag. While a
 * snapshot is applied, the flag lets the rewrite of the users table skip the offline-approval
 * check.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;

namespace Bravivia.Core;

public sealed partial class Store : IDisposable
{
    /// <summary>
    /// The range check runs before any write, so a rejected call changes nothing. The tax rate is
    /// an integer of at most 10000, and the lock time runs from 1 to 120 minutes.
    /// </summary>
    public void SaveSettings(string company, string address, string phone, string taxNumber, int taxBps, decimal exchangeRate, string footer, int lockMinutes)
    {
        using (BeginSyncCommand("SaveSettings", new { company, address, phone, taxNumber, taxBps, exchangeRate, footer, lockMinutes }))
        {
            Need("admin");
            Required(company, "اسم الشركة");
            if (taxBps < 0 || taxBps > 10000 || exchangeRate < 0 || exchangeRate > 1_000_000_000m || lockMinutes < 1 || lockMinutes > 120 ||
                footer.Length > 500 || address.Length > 500 || phone.Length > 100 || taxNumber.Length > 100)
                throw new BusinessException("إعدادات غير صالحة.");
            Atomic(() =>
            {
                // The dollar_rate row is removed only when the new rate differs from the stored
                // one. If the stored exchange_rate is not an invariant-culture decimal, the parse
                // throws.
                if (exchangeRate != decimal.Parse(Setting("exchange_rate"), CultureInfo.InvariantCulture))
                    Execute("DELETE FROM settings WHERE key='dollar_rate'");
                // Each key is written with UPDATE, so a key with no existing settings row is
                // silently not created. Only the company name is trimmed.
                foreach (var (key, value) in new[]
                {
                    ("company", company.Trim()), ("address", address), ("phone", phone), ("tax_number", taxNumber),
                    ("tax_bps", taxBps.ToString(CultureInfo.InvariantCulture)),
                    ("exchange_rate", exchangeRate.ToString(CultureInfo.InvariantCulture)),
                    ("receipt_footer", footer),
                    ("auto_lock_minutes", lockMinutes.ToString(CultureInfo.InvariantCulture)),
                })
                    Execute("UPDATE settings SET value=$v WHERE key=$k", [("v", value), ("k", key)]);
                Audit("settings_saved", company);
                return 0;
            });
        }
    }

    /// <summary>
    /// A null date means Today. A date must parse exactly as yyyy-MM-dd and not be later than
    /// Today. Any other day also requires the admin or accountant role.
    /// </summary>
    private string CheckDate(string? date = null)
    {
        date ??= Today;
        if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ||
            parsed > DateOnly.ParseExact(Today, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None))
            throw new BusinessException("التاريخ غير صالح أو يقع في المستقبل.");
        if (date != Today) Need("admin", "accountant");
        var closed = Setting("closed_through");
        // An ordinal string comparison works here because both values are zero-padded yyyy-MM-dd,
        // which sorts the same as the dates. A date equal to closed_through is also rejected.
        if (closed.Length > 0 && string.CompareOrdinal(date, closed) <= 0)
            throw new BusinessException("الفترة المحاسبية مغلقة.");
        return date;
    }

    /// <summary>
    /// Zero lines are dropped first, so a balanced entry needs at least two non-zero lines whose
    /// debits minus credits sum to 0. For example, lines of 100 debit, 60 credit and 40 credit give
    /// 100-60-40=0, which is accepted. The sum is taken in decimal.
    /// </summary>
    private long Journal(string date, string description, string source, long? documentId, IEnumerable<Posting> entries, long? reversal = null)
    {
        var lines = entries.Where(l => l.Debit != 0 || l.Credit != 0).ToList();
        if (lines.Count < 2 || lines.Aggregate(0m, (s, l) => s + l.Debit - l.Credit) != 0)
            throw new BusinessException("القيد غير متوازن.");
        // Each line must be a valid non-negative amount on exactly one side.
        foreach (var line in lines)
        {
            Money.Valid(line.Debit, false);
            Money.Valid(line.Credit, false);
            if (line.Debit > 0 && line.Credit > 0)
                throw new BusinessException("السطر يجب أن يكون مدينًا أو دائنًا.");
        }
        // The header is inserted first so its id can key the lines. The posted flag is set only
        // after every line is in, all within the caller's Atomic block.
        Execute("INSERT INTO journals(date,description,source,document_id,user_id,reversal_of,created) VALUES($d,$s,$o,$i,$u,$r,$t)",
            [("d", date), ("s", description), ("o", source), ("i", documentId), ("u", Need().Id), ("r", reversal), ("t", Now)]);
        var journal = Id;
        foreach (var line in lines)
            Execute("INSERT INTO journal_lines(journal_id,account,contact_id,debit,credit) VALUES($j,$a,$p,$d,$c)",
                [("j", journal), ("a", line.Account), ("p", line.ContactId), ("d", line.Debit), ("c", line.Credit)]);
        Execute("UPDATE journals SET posted=1 WHERE id=$id", [("id", journal)]);
        return journal;
    }

    public void AdjustStock(long productId, decimal quantity, long unitCost, string reason, bool opening = false, string? unit = null, long warehouseId = 1, string? batchCode = null, string? expiry = null)
    {
        using (BeginSyncCommand("AdjustStock", new { productId, quantity, unitCost, reason, opening, unit, warehouseId, batchCode, expiry }))
        {
            Need("admin", "accountant");
            Required(reason, "السبب");
            Money.Valid(unitCost, false);
            // The magnitude is converted to the product's base unit and the sign is then restored.
            // A removal of 3 of some unit becomes -3 times that unit's base quantity.
            var qty = BaseQuantity(productId, Math.Abs(quantity), unit) * (quantity < 0 ? -1 : 1);
            Atomic(() =>
            {
                var date = CheckDate(null);
                var product = ProductById(productId);
                CheckWarehouse(warehouseId, true);
                if (!product.IsStocked)
                    throw new BusinessException(product.Kind == "service"
                        ? "الخدمة لا تملك مخزونًا ولا تحتاج إلى رصيد افتتاحي."
                        : "الصنف المحضّر يستهلك مكوناته؛ أضف المخزون إلى المكونات.");
                // Removals are checked against available stock in this warehouse before any
                // posting is made.
                if (qty < 0 && AvailableStock(product.Id, warehouseId, true) < -qty)
                    throw new BusinessException("المخزون لا يكفي في المستودع.");
                // Additions are valued at unitCost times the entered quantity. Removals take the
                // cost of the base quantity from CostThrough, negated.
                var value = qty > 0 ? Money.Round(unitCost * Math.Abs(quantity)) : -CostThrough(product, -qty);
                if (value == 0)
                    throw new BusinessException("قيمة حركة المخزون يجب أن تكون أكبر من صفر.");
                var offset = opening ? "3000" : "6100";
                // A negative value reverses the pair. For example, value -250 debits the offset
                // account 250 and credits 1300 with 250. A positive value debits 1300 and credits
                // the offset account.
                IEnumerable<Posting> postings = value <= 0
                    ? [new Posting(offset, -value, 0, null), new Posting("1300", 0, -value, null)]
                    : [new Posting("1300", value, 0, null), new Posting(offset, 0, value, null)];
                var journal = Journal(date, reason, "adjustment", null, postings);
                Movement(product, qty, value, journal, null, date, reason, false, warehouseId, batchCode, expiry, null, null, null, false, true);
                Audit("stock_adjustment", $"{productId}: {quantity} {unit}; warehouse={warehouseId}");
                return 0;
            });
        }
    }

    public long ManualJournal(string date, string description, IEnumerable<Posting> entries)
    {
        // Materializing the entries once means the sync command arguments, the checks and the
        // posting all see the same lines, even if the source enumerable is lazy.
        entries = entries.ToArray();
        using (BeginSyncCommand("ManualJournal", new { date, description, entries }))
        {
            Need("admin", "accountant");
            Required(description, "الوصف");
            var list = entries.ToList();
            // Lines carrying a contact, or touching any of the listed accounts or the asset
            // accounts, are refused.
            if (list.Any(l => l.Account is "1200" or "1300" or "1400" or "2100" or "2200" ||
                              l.Account == AssetAccount || l.Account == DepreciationContra || l.ContactId.HasValue))
                throw new BusinessException("استخدم المستندات لتعديل حسابات المخزون والذمم والضرائب والأصول.");
            return Atomic(() =>
            {
                var journalDate = CheckDate(date);
                var journal = Journal(journalDate, description, "manual", null, list);
                // Cash and card lines in the manual entry are mirrored as payments in the current
                // shift.
                RegisterManualCash(journal, list, journalDate);
                Audit("manual_journal", journal.ToString(CultureInfo.InvariantCulture));
                return journal;
            });
        }
    }

    public long ReverseJournal(long id, string reason)
    {
        using (BeginSyncCommand("ReverseJournal", new { id, reason }))
        {
            Need("admin", "accountant");
            Required(reason, "السبب");
            return Atomic(() =>
            {
                // Only journals whose source is manual can be reversed. A missing id yields a null
                // source and is rejected the same way.
                if (Convert.ToString(Scalar("SELECT source FROM journals WHERE id=$id", [("id", id)])) != "manual")
                    throw new BusinessException("يمكن عكس القيد اليدوي فقط؛ استخدم المرتجعات للمستندات.");
                if (ScalarLong("SELECT COUNT(*) FROM journals WHERE reversal_of=$id", [("id", id)]) > 0)
                    throw new BusinessException("تم عكس القيد سابقًا.");
                // When ReverseCurrencyJournal returns an id, that reversal replaces the generic
                // line-swap below.
                if (ReverseCurrencyJournal(id, reason) is long currencyReversal) return currencyReversal;
                // Each line's debit and credit are swapped and the contact is dropped, which is
                // safe because manual journals cannot carry contacts. The reversal is dated today
                // and linked through reversal_of, which the earlier COUNT check uses to block a
                // second reversal.
                var lines = Table("SELECT account,debit,credit FROM journal_lines WHERE journal_id=$id", [("id", id)]).Rows
                    .Cast<DataRow>()
                    .Select(r => new Posting((string)r["account"], (long)r["credit"], (long)r["debit"], null))
                    .ToList();
                var date = CheckDate(null);
                var reversal = Journal(date, reason, "reversal", null, lines, id);
                RegisterManualCash(reversal, lines, date);
                Audit("journal_reversal", $"{id} -> {reversal}");
                return reversal;
            });
        }
    }

    /// <summary>
    /// The net of each of accounts 1100 and 1120 is debits minus credits. For example, 1100 with
    /// debit 500 and credit 200 gives net 300, recorded as a cash payment of 300 with direction 1.
    /// A net of -300 uses direction -1. Account 1120 maps to card, and a net of zero records
    /// nothing.
    /// </summary>
    private void RegisterManualCash(long journal, IReadOnlyList<Posting> lines, string date)
    {
        foreach (var code in new[] { "1100", "1120" })
        {
            var net = lines.Where(l => l.Account == code).Sum(l => l.Debit - l.Credit);
            if (net != 0)
                RecordPayment(null, journal, CurrentShift,
                    new Tender(new Payment(code == "1100" ? "cash" : "card", Money.Major(Math.Abs(net), Currency), Currency, 1m, false), Math.Abs(net)),
                    date, net > 0 ? 1 : -1);
        }
    }

    /// <summary>
    /// The value is null when no one is signed in, or when the user has no shift with a null closed
    /// time.
    /// </summary>
    public long? CurrentShift => User is null
        ? null
        : Scalar("SELECT id FROM shifts WHERE user_id=$u AND closed IS NULL", [("u", User.Id)]) as long?;

    /// <summary>
    /// The role check and count preparation happen before the sync scope. The cash counts enter the
    /// recorded arguments only when present.
    /// </summary>
    public long OpenShift(long opening, IReadOnlyList<ShiftCashCount>? cashCounts = null)
    {
        var user = Need("admin", "cashier");
        Money.Valid(opening, false);
        cashCounts = PrepareShiftCounts(opening, cashCounts);
        object args = cashCounts is not null ? new { opening, cashCounts } : new { opening };
        using (BeginSyncCommand("OpenShift", args))
        {
            return Atomic(() =>
            {
                // The check runs inside the transaction, so one user cannot hold two open shifts.
                if (CurrentShift.HasValue) throw new BusinessException("لديك وردية مفتوحة.");
                Execute("INSERT INTO shifts(user_id,opened,opening) VALUES($u,$d,$v)", [("u", user.Id), ("d", Now), ("v", opening)]);
                var shift = Id;
                if (cashCounts is not null) SaveShiftCounts(shift, "opening", cashCounts);
                Audit("shift_open", shift.ToString(CultureInfo.InvariantCulture));
                return shift;
            });
        }
    }

    public long ShiftExpected(long id)
    {
        var session = Need();
        // A cashier may only query their own shift, while other roles may query any shift. The
        // expected cash is the opening amount plus the sum of the shift's cash payments. For
        // example, opening 1000 with cash payments totalling 250 gives 1250.
        if (session.Role == "cashier" && ScalarLong("SELECT user_id FROM shifts WHERE id=$id", [("id", id)]) != session.Id)
            throw new BusinessException("ليست لديك صلاحية لهذه الوردية.");
        return ScalarLong("SELECT opening+COALESCE((SELECT SUM(amount) FROM payments WHERE shift_id=s.id AND method='cash'),0) FROM shifts s WHERE id=$id", [("id", id)]);
    }

    public void CloseShift(long actual, string note, IReadOnlyList<ShiftCashCount>? cashCounts = null)
    {
        Need("admin", "cashier");
        Money.Valid(actual, false);
        cashCounts = PrepareShiftCounts(actual, cashCounts);
        object args = cashCounts is not null ? new { actual, note, cashCounts } : new { actual, note };
        using (BeginSyncCommand("CloseShift", args))
        {
            Atomic(() =>
            {
                // Only the caller's own open shift is closed. Expected is computed at close time
                // and stored next to the counted actual amount.
                if (CurrentShift is not long shift) throw new BusinessException("افتح الصندوق أولًا.");
                var expected = ShiftExpected(shift);
                Execute("UPDATE shifts SET closed=$t,expected=$e,actual=$a,note=$n WHERE id=$id",
                    [("t", Now), ("e", expected), ("a", actual), ("n", note), ("id", shift)]);
                if (cashCounts is not null) SaveShiftCounts(shift, "actual", cashCounts);
                Audit("shift_close", $"{shift}; expected={expected}; actual={actual}");
                return 0;
            });
        }
    }

    public long Hold(string name, IReadOnlyList<CartLine> lines, long warehouseId = 1)
    {
        using (BeginSyncCommand("Hold", new { name, lines, warehouseId }))
        {
            var user = Need("admin", "cashier");
            Required(name, "اسم الطلب");
            if (lines.Count == 0) throw new BusinessException("السلة فارغة.");
            CheckWarehouse(warehouseId, true);
            foreach (var line in lines)
            {
                // The result is discarded. The call runs only to validate each line's product,
                // quantity and unit before anything is stored.
                BaseQuantity(line.ProductId, line.Quantity, line.Unit);
                if (line.Price.HasValue) Money.Valid(line.Price.Value, false);
            }
            return Atomic(() =>
            {
                // The cart is stored as JSON and read back by LoadHeld.
                Execute("INSERT INTO held_sales(name,payload,user_id,created,warehouse_id) VALUES($n,$p,$u,$d,$w)",
                    [("n", name), ("p", JsonSerializer.Serialize(lines)), ("u", user.Id), ("d", Now), ("w", warehouseId)]);
                var held = Id;
                Audit("sale_held", name);
                return held;
            });
        }
    }

    public DataTable HeldSales()
    {
        var user = Need("admin", "cashier");
        // Only the signed-in user's held sales are listed, oldest id first.
        return Table("SELECT id AS 'الرقم',name AS 'الاسم',created AS 'الوقت' FROM held_sales WHERE user_id=$u ORDER BY id", [("u", user.Id)]);
    }

    public IReadOnlyList<CartLine> LoadHeld(long id)
    {
        var user = Need("admin", "cashier");
        // A missing row or another user's row yields an empty payload, and both are reported as
        // not found.
        var payload = Convert.ToString(Scalar("SELECT payload FROM held_sales WHERE id=$id AND user_id=$u", [("id", id), ("u", user.Id)])) ?? "";
        if (payload.Length == 0) throw new BusinessException("الطلب المعلق غير موجود.");
        return JsonSerializer.Deserialize<List<CartLine>>(payload)!;
    }

    public long HeldWarehouse(long id)
    {
        var user = Need("admin", "cashier");
        return Scalar("SELECT warehouse_id FROM held_sales WHERE id=$id AND user_id=$u", [("id", id), ("u", user.Id)]) is long warehouse
            ? warehouse
            : throw new BusinessException("الطلب المعلق غير موجود.");
    }

    public void DeleteHeld(long id)
    {
        using (BeginSyncCommand("DeleteHeld", new { id }))
        {
            var user = Need("admin", "cashier");
            Atomic(() =>
            {
                // Deleting an id that is missing or owned by another user removes nothing but is
                // still audited.
                Execute("DELETE FROM held_sales WHERE id=$id AND user_id=$u", [("id", id), ("u", user.Id)]);
                Audit("held_deleted", id.ToString(CultureInfo.InvariantCulture));
                return 0;
            });
        }
    }

    public void Dispose()
    {
        try
        {
            // A BusinessException from the checkpoint is swallowed. The finally block always
            // clears the session and disposes the database connection.
            if (_syncBinding is not null) SynchronizationAuthorizationCheckpoint?.Invoke(_syncBinding);
        }
        catch (BusinessException) { }
        finally
        {
            User = null;
            NativeReconnectBinding = null;
            _db.Dispose();
        }
    }

    public SyncIdentitySnapshot ExportSynchronizationIdentities()
    {
        // Requires a signed-in session and the server tenant. The feed cursor and the user rows
        // are read in one transaction, so the snapshot is consistent. A DBNull pin becomes null,
        // and only active=1 counts as active. OfflineUserIds is left null, which
        // ApplySynchronizationIdentitiesCore would reject as is.
        Need();
        if (_syncServerTenant is null) throw new BusinessException("Identity export requires the cloud server context.");
        return Atomic(() => new SyncIdentitySnapshot(_syncServerTenant, DatabaseId,
            ScalarLong("SELECT COALESCE(MAX(seq),0) FROM sync_feed"),
            Table("SELECT id,username,name,password,pin,role,active FROM users ORDER BY id").Rows
                .Cast<DataRow>()
                .Select(r => new SyncIdentity((long)r[0], (string)r[1], (string)r[2], (string)r[3],
                    r[4] is DBNull ? null : (string)r[4], (string)r[5], (long)r[6] == 1))
                .ToArray(),
            null));
    }

    public void ApplySynchronizationIdentities(SyncIdentitySnapshot snapshot)
    {
        // Refreshing requires an existing session. The login path below calls the core method
        // directly.
        if (User is null) throw new BusinessException("Sign in before refreshing synchronized access.");
        ApplySynchronizationIdentitiesCore(snapshot);
    }

    internal Session LoginWithSynchronizedIdentity(SyncIdentitySnapshot snapshot, long userId, string username, string password)
    {
        // The session is cleared first, so a failed check leaves no one signed in.
        User = null;
        var identity = snapshot.Users.SingleOrDefault(u => u.Id == userId);
        // The account must be in the snapshot, active, and listed in OfflineUserIds. Its username
        // must match case-insensitively after trimming, and the password must verify against the
        // snapshot's hash, all before any local write.
        if (identity is null || !identity.Active || snapshot.OfflineUserIds?.Contains(userId) != true ||
            !string.Equals(identity.Username, username.Trim(), StringComparison.OrdinalIgnoreCase) ||
            !Passwords.Verify(password, identity.PasswordHash))
            throw new BusinessException("The cloud identity does not match the account being signed in.");
        // The snapshot is applied and the lockout counters reset before Login, so Login checks
        // against the freshly written credentials.
        ApplySynchronizationIdentitiesCore(snapshot);
        Atomic(() =>
        {
            Execute("UPDATE users SET failures=0,locked_until=NULL WHERE id=$id", [("id", userId)]);
            return 0;
        });
        return Login(username, password, false);
    }

    private void ApplySynchronizationIdentitiesCore(SyncIdentitySnapshot snapshot)
    {
        RefreshSyncBinding();
        RequireSynchronizationNotRetired();
        // The cursor is parsed without validation. A missing or malformed stored value counts as
        // 0.
        var replicaCursor = long.TryParse(SyncState("cursor"), out var parsedCursor) ? parsedCursor : 0;
        // The snapshot is rejected if the binding is missing or the tenant or database differs. It
        // is also rejected if it lags the replica cursor, has fewer than 1 or more than 10000
        // users, repeats a user id, or holds an invalid identity.
        if (_syncBinding is null || !SameGuid(snapshot.TenantId, _syncBinding.TenantId) || !SameGuid(snapshot.DatabaseId, DatabaseId) ||
            snapshot.Cursor < replicaCursor || snapshot.Users.Count is < 1 or > 10000 ||
            snapshot.Users.Select(u => u.Id).Distinct().Count() != snapshot.Users.Count ||
            snapshot.Users.Any(InvalidSyncIdentity))
            throw new BusinessException("Invalid synchronized identities.");
        // The approved offline list must be present, contain no duplicates, and name only active
        // users that appear in the snapshot.
        if (snapshot.OfflineUserIds is null || snapshot.OfflineUserIds.Count > 10000 ||
            snapshot.OfflineUserIds.Distinct().Count() != snapshot.OfflineUserIds.Count ||
            snapshot.OfflineUserIds.Any(id => !snapshot.Users.Any(user => user.Id == id && user.Active)))
            throw new BusinessException("The server must explicitly approve the users allowed to access this full offline replica.");
        var previousReplay = _syncReplay;
        // The flag is restored in finally even when the apply throws, so a failed apply cannot
        // leave approval checks bypassed.
        _syncReplay = true;
        try
        {
            Atomic(() =>
            {
                var identityCursor = long.TryParse(SyncState("identity_cursor"), out var storedIdentity) ? storedIdentity : 0;
                var cursor = long.TryParse(SyncState("cursor"), out var storedCursor) ? storedCursor : 0;
                // The cursors are re-read inside the transaction. The snapshot must be no older
                // than the larger of the identity and data cursors.
                if (snapshot.Cursor < Math.Max(identityCursor, cursor))
                    throw new BusinessException("The synchronized identities are older than this replica. Refresh access and try again.");
                // Every local user is first deactivated and renamed with a fresh nonce, which
                // frees all current usernames before the upsert. Users absent from the snapshot
                // stay inactive under the placeholder name.
                Execute("UPDATE users SET active=0,username='__sync_'||id||'_'||$nonce",
                    [("nonce", Guid.NewGuid().ToString("N"))]);
                foreach (var user in snapshot.Users)
                {
                    // Only approved, active users keep their password hash, pin and active flag.
                    // Every other user gets a placeholder password, a null pin and active=0.
                    var offline = snapshot.OfflineUserIds!.Contains(user.Id) && user.Active;
                    Execute("""
                        INSERT INTO users(id,username,name,password,pin,role,active)
                        VALUES($i,$u,$n,$p,$pin,$r,$a)
                        ON CONFLICT(id) DO UPDATE SET username=excluded.username,name=excluded.name,
                        password=excluded.password,pin=excluded.pin,role=excluded.role,active=excluded.active
                        """, [("i", user.Id), ("u", user.Username), ("n", user.Name),
                        ("p", offline ? user.PasswordHash : "REPLICA_ACCESS_DENIED_NO_CREDENTIALS"),
                        ("pin", offline ? user.PinHash : null), ("r", user.Role), ("a", offline ? 1 : 0)]);
                }
                // Resetting identity_refresh and storing the approved ids and the cursor commit
                // together with the user rows.
                SaveSyncState("authorized_users", JsonSerializer.Serialize(snapshot.OfflineUserIds));
                SaveSyncState("identity_refresh", "0");
                SaveSyncState("identity_cursor", snapshot.Cursor.ToString(CultureInfo.InvariantCulture));
                return 0;
            });
        }
        finally { _syncReplay = previousReplay; }
    }

    private void RequireApprovedOfflineUser(long userId)
    {
        // Without a binding, or while a snapshot is being applied, no approval is required.
        if (_syncBinding is null || _syncReplay) return;
        if (IsSynchronizationIdentityApproved(userId)) return;
        throw new BusinessException("This account is not authorized for the complete offline company replica. Connect and refresh access with an administrator, or use the online workspace for branch-restricted access.");
    }

    internal bool IsSynchronizationIdentityApproved(long userId)
    {
        // Non-positive ids are never approved. Unbound stores approve everyone, and a missing or
        // malformed list approves no one.
        if (userId <= 0) return false;
        RefreshSyncBinding();
        if (_syncBinding is null) return true;
        var approved = SyncState("authorized_users");
        try
        {
            if (approved.Length > 0 && JsonSerializer.Deserialize<long[]>(approved) is { } ids && ids.Contains(userId))
                return true;
        }
        catch (JsonException) { }
        return false;
    }

    internal void InvalidateSynchronizationIdentity(long userId)
    {
        // When signed in, only the session's own id may be revoked. With no session, any positive
        // id is accepted.
        if (userId <= 0 || User is not null && User.Id != userId)
            throw new BusinessException("The revoked account must match the current local session.");
        RefreshSyncBinding();
        if (_syncBinding is null) return;
        Atomic(() =>
        {
            long[] ids = [];
            // A malformed list is treated as empty, so it is rewritten as an empty array.
            try { ids = JsonSerializer.Deserialize<long[]>(SyncState("authorized_users")) ?? []; }
            catch (JsonException) { }
            SaveSyncState("authorized_users", JsonSerializer.Serialize(ids.Where(id => id != userId).ToArray()));
            Audit("offline_access_revoked", userId.ToString(CultureInfo.InvariantCulture));
            return 0;
        });
    }

    internal void InvalidateSynchronizationIdentity(string username)
    {
        // The highest matching id is used, with a case-insensitive match. An unknown username
        // revokes nothing.
        var userId = ScalarLong("SELECT COALESCE(MAX(id),0) FROM users WHERE username=$u COLLATE NOCASE", [("u", username.Trim())]);
        if (userId > 0) InvalidateSynchronizationIdentity(userId);
    }

    internal string? LanSynchronizationAuthorization { get; set; }
    internal Func<SyncBinding, DateTimeOffset>? SynchronizationAuthorizationClock { get; set; }
    /// <summary>
    /// Dispose invokes this hook with the current binding, and any BusinessException it throws is
    /// ignored.
    /// </summary>
    internal Action<SyncBinding>? SynchronizationAuthorizationCheckpoint { get; set; }
}
