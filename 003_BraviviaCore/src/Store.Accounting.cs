using System.Data;
using System.Globalization;

namespace Bravivia.Core;

public sealed partial class Store : IDisposable
{
    /// <summary>
    /// Scales each recorded consumption of a sale line to the share being returned, in the stored
    /// id order. The new quantity and cost are the originals times quantity / line.Quantity, with
    /// integer division truncating toward zero. For example, qty 3000 and cost 900 on a line of 3,
    /// with 1 returned, give 1000 and 300. The originals are kept alongside the scaled values, and
    /// checked arithmetic throws OverflowException instead of wrapping.
    /// </summary>
    private IReadOnlyList<Consumption> ReturnConsumptions(DocumentLine line, long quantity)
        => Table("SELECT product_id,qty,cost FROM sale_consumptions WHERE line_id=$id ORDER BY id", ("id", line.Id))
            .Rows.Cast<DataRow>()
            .Select(source =>
            {
                var productId = (long)source["product_id"];
                var originalQuantity = (long)source["qty"];
                var originalCost = (long)source["cost"];
                return new Consumption(
                    productId,
                    checked(originalQuantity * quantity / line.Quantity),
                    checked(originalCost * quantity / line.Quantity),
                    originalQuantity,
                    originalCost);
            })
            .ToList();

    /// <summary>
    /// Listing deleted documents needs an admin or accountant, while any signed-in user may list
    /// live ones. The $r/$u condition limits a cashier to documents they created.
    /// </summary>
    public DataTable Documents(string kind, string from, string to, bool deleted = false)
    {
        // A cashier can see only their own work.
        var s = deleted ? Need("admin", "accountant") : Need();
        // The deleted filter compares the IS NOT NULL test, which is 0 or 1, with the 1/0
        // parameter, so a single query serves both views. The outstanding amount is total minus
        // paid minus returned. A document with no contact gets a fixed label.
        return Table("""
            SELECT d.id AS 'الرقم',number AS 'الفاتورة',date AS 'التاريخ',COALESCE(c.name,'نقدي') AS 'الجهة',
            total AS 'الإجمالي',paid AS 'المدفوع',returned AS 'المرتجع',total-paid-returned AS 'المستحق',u.name AS 'المستخدم'
            FROM documents d LEFT JOIN contacts c ON c.id=d.contact_id JOIN users u ON u.id=d.user_id
            WHERE d.kind=$k AND ((d.deleted_at IS NOT NULL)=$deleted) AND date BETWEEN $f AND $t AND ($r<>'cashier' OR d.user_id=$u)
            ORDER BY d.id DESC
            """, ("deleted", deleted ? 1 : 0), ("k", kind), ("f", from), ("t", to), ("r", s.Role), ("u", s.Id));
    }

    public DataTable Accounts()
    {
        Need("admin", "accountant");
        return Table("SELECT code AS 'الحساب',name AS 'الاسم',type AS 'النوع' FROM accounts ORDER BY code");
    }
    /// <summary>
    /// Validation runs inside the synchronized command, so a rejected call throws before anything
    /// is written. The insert and its audit entry share one Atomic block.
    /// </summary>
    public void AddAccount(string code, string name, string type)
    {
        using (BeginSyncCommand(nameof(AddAccount), new { code, name, type }))
        {
            Need("admin", "accountant"); Required(name, "اسم الحساب");
            // The code must be 4 to 12 ASCII digits and the type one of five names, so "1300"
            // passes and "13A0" throws.
            if (code.Length < 4 || code.Length > 12 || code.Any(static c => !char.IsAsciiDigit(c)) || type is not ("asset" or "liability" or "equity" or "income" or "expense")) throw new BusinessException("رمز الحساب أو نوعه غير صالح.");
            Atomic(() => { Execute("INSERT INTO accounts VALUES($c,$n,$t)", ("c", code), ("n", name), ("t", type)); Audit("account_added", code); return 0; });
        }
    }

    /// <summary>
    /// Account debit and credit totals over posted journals dated up to and including the given
    /// date. The balance is debit minus credit.
    /// </summary>
    public DataTable TrialBalance(string to)
    {
        Need("admin", "accountant");
        // The posted and date filters sit in the ON clause of a LEFT JOIN on a nested join.
        // Accounts with no qualifying lines therefore still appear, with zeros from COALESCE.
        return Table("""
            SELECT a.code AS 'الحساب',a.name AS 'الاسم',COALESCE(SUM(l.debit),0) AS 'مدين',COALESCE(SUM(l.credit),0) AS 'دائن',
            COALESCE(SUM(l.debit-l.credit),0) AS 'الرصيد' FROM accounts a LEFT JOIN (journal_lines l JOIN journals j ON j.id=l.journal_id AND j.posted=1 AND j.date<=$t) ON a.code=l.account
            GROUP BY a.code ORDER BY a.code
            """, ("t", to));
    }
    /// <summary>
    /// Posted lines of one account within the range, each with a running balance, headed by an
    /// opening-balance row.
    /// </summary>
    public DataTable Ledger(string account, string from, string to)
    {
        Need("admin", "accountant");
        var t = Table("""
            SELECT j.id AS 'القيد',j.date AS 'التاريخ',j.description AS 'الوصف',l.debit AS 'مدين',l.credit AS 'دائن'
            FROM journal_lines l JOIN journals j ON j.id=l.journal_id WHERE j.posted=1 AND l.account=$a AND j.date BETWEEN $f AND $t ORDER BY j.date,j.id,l.id
            """, ("a", account), ("f", from), ("t", to));
        // The running balance starts from the net of all posted lines dated strictly before the
        // start date.
        var opening = ScalarLong("SELECT COALESCE(SUM(l.debit-l.credit),0) FROM journal_lines l JOIN journals j ON j.id=l.journal_id WHERE j.posted=1 AND l.account=$a AND j.date<$f", ("a", account), ("f", from));
        t.Columns.Add("الرصيد", typeof(long));
        // Each row adds its debit minus its credit. For example, an opening of 500 followed by a
        // debit of 200 and then a credit of 50 gives 700 and 650.
        foreach (DataRow row in t.Rows) { opening += (long)row["مدين"] - (long)row["دائن"]; row["الرصيد"] = opening; }
        // The loop has already advanced the local opening value, so the prepended row queries the
        // pre-period sum again. Its journal id is 0 and it is inserted at index 0.
        var first = t.NewRow(); first["القيد"] = 0; first["التاريخ"] = from; first["الوصف"] = "رصيد أول المدة"; first["مدين"] = 0L; first["دائن"] = 0L; first["الرصيد"] = ScalarLong("SELECT COALESCE(SUM(l.debit-l.credit),0) FROM journal_lines l JOIN journals j ON j.id=l.journal_id WHERE j.posted=1 AND l.account=$a AND j.date<$f", ("a", account), ("f", from)); t.Rows.InsertAt(first, 0);
        return t;
    }
    /// <summary>
    /// Only posted journals that have at least one line appear, because of the inner join, newest
    /// first and with per-journal debit and credit totals.
    /// </summary>
    public DataTable Journals(string from, string to) { Need("admin","accountant"); return Table("SELECT j.id AS 'القيد',j.date AS 'التاريخ',j.description AS 'الوصف',j.source AS 'المصدر',SUM(l.debit) AS 'مدين',SUM(l.credit) AS 'دائن',u.name AS 'المستخدم' FROM journals j JOIN journal_lines l ON l.journal_id=j.id JOIN users u ON u.id=j.user_id WHERE j.posted=1 AND j.date BETWEEN $f AND $t GROUP BY j.id ORDER BY j.id DESC", ("f",from), ("t",to)); }
    /// <summary>
    /// Lines of one journal with account names. Currency, rate, original amounts and note come from
    /// an optional detail row, so lines without one show nulls there.
    /// </summary>
    public DataTable JournalDetails(long id) { Need("admin","accountant"); return Table("SELECT l.account AS 'الحساب',a.name AS 'الاسم',l.debit AS 'مدين',l.credit AS 'دائن',COALESCE(c.name,'') AS 'الجهة',d.currency AS 'العملة',d.rate AS 'سعر الصرف',d.original_debit AS 'مدين بالعملة',d.original_credit AS 'دائن بالعملة',COALESCE(d.note,'') AS 'ملاحظة' FROM journal_lines l JOIN accounts a ON a.code=l.account LEFT JOIN contacts c ON c.id=l.contact_id LEFT JOIN journal_line_details d ON d.line_id=l.id WHERE l.journal_id=$id ORDER BY l.id", ("id",id)); }

    /// <summary>
    /// Stock and minimum are stored in thousandths and divided by 1000.0, so 2500 displays as 2.5.
    /// Recipe rows then have their quantity replaced by RecipeAvailable. The loops recognise recipe
    /// and service rows by the Arabic labels produced in the CASE, so those strings must stay in
    /// step.
    /// </summary>
    public DataTable InventoryReport(bool lowOnly = false)
    {
        Need("admin", "accountant");
        var table = Table("""
            SELECT id AS 'الرقم',name AS 'الصنف',COALESCE(barcode,'') AS 'الباركود',category AS 'التصنيف',
            CASE kind WHEN 'recipe' THEN 'محضّر بوصفة' WHEN 'service' THEN 'خدمة' WHEN 'raw' THEN 'مادة خام' ELSE 'مخزون' END AS 'النوع',
            unit AS 'الوحدة',stock/1000.0 AS 'الكمية',value AS 'القيمة',price AS 'سعر البيع',minimum/1000.0 AS 'الحد الأدنى',active AS 'نشط'
            FROM products ORDER BY name
            """);
        foreach (DataRow row in table.Rows)
            if ((string)row["النوع"] == "محضّر بوصفة")
                row["الكمية"] = (double)RecipeAvailable((long)row["الرقم"]);
        if (!lowOnly) return table;
        // Clone copies only the schema. Qualifying rows are then imported into it, leaving the
        // full table untouched.
        var filtered = table.Clone();
        foreach (DataRow row in table.Rows)
            if ((long)row["نشط"] == 1L && (string)row["النوع"] != "خدمة"
                && Convert.ToDouble(row["الكمية"]) <= Convert.ToDouble(row["الحد الأدنى"]))
                filtered.ImportRow(row);
        return filtered;
    }

    /// <summary>
    /// Movement quantities are shown in whole units (qty/1000.0). Rows are ordered by record_order
    /// rather than by date or id.
    /// </summary>
    public DataTable StockMovements(string from, string to)
    {
        Need("admin", "accountant");
        return Table("""
            SELECT m.id AS 'الرقم',m.date AS 'التاريخ',p.name AS 'الصنف',m.qty/1000.0 AS 'الكمية',m.value AS 'القيمة',
            m.reason AS 'السبب',m.journal_id AS 'القيد'
            FROM movements m JOIN products p ON p.id=m.product_id
            WHERE m.date BETWEEN $f AND $t ORDER BY m.record_order DESC
            """, ("f", from), ("t", to));
    }

    /// <summary>
    /// Each income or expense account's posted total within the range, signed so its normal side is
    /// positive. Income is credit minus debit and expense is debit minus credit, and accounts with
    /// no activity show 0.
    /// </summary>
    public DataTable IncomeStatement(string from, string to)
    {
        Need("admin", "accountant");
        return Table("""
            SELECT a.code AS 'الحساب',a.name AS 'الاسم',CASE WHEN a.type='income' THEN 'إيراد' ELSE 'مصروف' END AS 'النوع',
            COALESCE(SUM(CASE WHEN a.type='income' THEN l.credit-l.debit ELSE l.debit-l.credit END),0) AS 'المبلغ'
            FROM accounts a LEFT JOIN (journal_lines l JOIN journals j ON j.id=l.journal_id AND j.posted=1 AND j.date BETWEEN $f AND $t) ON l.account=a.code
            WHERE a.type IN ('income','expense') GROUP BY a.code ORDER BY a.code
            """, ("f", from), ("t", to));
    }

    /// <summary>
    /// Balances up to the date are signed by type: debit minus credit for assets, and credit minus
    /// debit for liabilities and equity.
    /// </summary>
    public DataTable BalanceSheet(string to)
    {
        Need("admin", "accountant");
        var rows = Table("""
            SELECT a.code AS 'الحساب',a.name AS 'الاسم',CASE a.type WHEN 'asset' THEN 'أصول' WHEN 'liability' THEN 'التزامات' ELSE 'حقوق ملكية' END AS 'النوع',
            COALESCE(SUM(CASE WHEN a.type='asset' THEN l.debit-l.credit ELSE l.credit-l.debit END),0) AS 'المبلغ'
            FROM accounts a LEFT JOIN (journal_lines l JOIN journals j ON j.id=l.journal_id AND j.posted=1 AND j.date<=$t) ON l.account=a.code
            WHERE a.type IN('asset','liability','equity') GROUP BY a.code ORDER BY a.code
            """, ("t", to));
        // Net income and expense (credit minus debit) up to the date is appended as equity row
        // 3999. Assets can then be compared with liabilities plus equity.
        var profit = ScalarLong("SELECT COALESCE(SUM(l.credit-l.debit),0) FROM journal_lines l JOIN accounts a ON a.code=l.account JOIN journals j ON j.id=l.journal_id WHERE j.posted=1 AND j.date<=$t AND a.type IN('income','expense')", ("t", to));
        rows.Rows.Add("3999", "الأرباح المتراكمة", "حقوق ملكية", profit);
        return rows;
    }

    /// <summary>
    /// A contact's posted lines within the range, with a running balance signed so the contact's
    /// normal side reads positive.
    /// </summary>
    public DataTable ContactStatement(long contactId, string from, string to)
    {
        Need("admin", "accountant");
        var kind = Convert.ToString(Scalar("SELECT kind FROM contacts WHERE id=$id", ("id", contactId))) ?? throw new BusinessException("جهة الاتصال غير موجودة.");
        // Customers use debit minus credit, and every other kind uses its negation. For a
        // supplier, a prior net of -300 opens at 300, and a later credit of 100 adds (0-100)*-1 =
        // 100, giving 400.
        var sign = kind == "customer" ? 1 : -1;
        var table = Table("""
            SELECT j.id AS 'القيد',j.date AS 'التاريخ',j.description AS 'الوصف',l.debit AS 'مدين',l.credit AS 'دائن'
            FROM journal_lines l JOIN journals j ON j.id=l.journal_id WHERE j.posted=1 AND l.contact_id=$id AND j.date BETWEEN $f AND $t ORDER BY j.date,j.id,l.id
            """, ("id", contactId), ("f", from), ("t", to));
        var balance = ScalarLong("SELECT COALESCE(SUM(l.debit-l.credit),0) FROM journal_lines l JOIN journals j ON j.id=l.journal_id WHERE j.posted=1 AND l.contact_id=$id AND j.date<$f", ("id", contactId), ("f", from)) * sign;
        table.Columns.Add("الرصيد", typeof(long));
        // The opening row is inserted first, which is why the loop below skips one row.
        var first = table.NewRow(); first["القيد"] = 0; first["التاريخ"] = from; first["الوصف"] = "رصيد أول المدة"; first["مدين"] = 0L; first["دائن"] = 0L; first["الرصيد"] = balance; table.Rows.InsertAt(first, 0);
        foreach (DataRow row in table.Rows.Cast<DataRow>().Skip(1))
        {
            balance += ((long)row["مدين"] - (long)row["دائن"]) * sign;
            row["الرصيد"] = balance;
        }
        return table;
    }

    /// <summary>
    /// Any signed-in user may list shifts, but a cashier sees only their own. Open shifts show a
    /// label in place of the close time, and the difference is actual minus expected.
    /// </summary>
    public DataTable Shifts()
    {
        var s = Need();
        return Table("SELECT s.id AS 'الرقم',u.name AS 'المستخدم',opened AS 'الفتح',COALESCE(closed,'مفتوحة') AS 'الإغلاق',opening AS 'الافتتاحي',expected AS 'المتوقع',actual AS 'الفعلي',actual-expected AS 'الفرق',note AS 'ملاحظة' FROM shifts s JOIN users u ON u.id=s.user_id WHERE $r<>'cashier' OR s.user_id=$u ORDER BY s.id DESC", ("r", s.Role), ("u", s.Id));
    }

    /// <summary>
    /// Admin only, newest first and capped at 2000 entries.
    /// </summary>
    public DataTable AuditLog()
    {
        Need("admin");
        return Table("SELECT a.id AS 'الرقم',a.at AS 'الوقت',COALESCE(u.name,'النظام') AS 'المستخدم',a.action AS 'العملية',a.detail AS 'التفاصيل' FROM audit a LEFT JOIN users u ON u.id=a.user_id ORDER BY a.id DESC LIMIT 2000");
    }

    public DataTable Reconciliation()
    {
        Need("admin", "accountant");
        // Each row holds a label, the ledger figure, the figure from the operational tables, and
        // ledger minus records.
        var t = new DataTable(); t.Columns.Add("البند", typeof(string)); t.Columns.Add("الدفتر", typeof(long)); t.Columns.Add("السجل", typeof(long)); t.Columns.Add("الفرق", typeof(long));
        void Row(string name, long ledger, long records) => t.Rows.Add(name, ledger, records, ledger - records);
        // Sums every line of the account, with no posted filter.
        long Ledger(string account) => ScalarLong("SELECT COALESCE(SUM(debit-credit),0) FROM journal_lines WHERE account=$a", ("a", account));
        // Credit debt is a liability (credit balance), not an asset.
        Row("المخزون", Ledger("1300"), ScalarLong("SELECT COALESCE(SUM(value),0) FROM products"));
        // The depreciation contra account carries a credit balance, so it is negated to compare
        // with the positive recorded depreciation.
        Row("الأصول الثابتة", Ledger(AssetAccount), ScalarLong("SELECT COALESCE(SUM(cost),0) FROM fixed_assets"));
        Row("مجمع الإهلاك", -Ledger(DepreciationContra), ScalarLong("SELECT COALESCE(SUM(amount),0) FROM asset_depreciation"));
        // Receivables compare account 1200 with the unpaid remainder (total - returned - paid) of
        // all sale documents. Payables negate account 2100 to compare with purchases.
        Row("ذمم العملاء", Ledger("1200"), ScalarLong("SELECT COALESCE(SUM(total-returned-paid),0) FROM documents WHERE kind='sale'"));
        Row("ذمم الموردين", -Ledger("2100"), ScalarLong("SELECT COALESCE(SUM(total-returned-paid),0) FROM documents WHERE kind='purchase'"));
        // The net of all posted lines and the count of posted journals whose debits and credits
        // differ are both expected to be 0.
        Row("توازن القيود", ScalarLong("SELECT COALESCE(SUM(l.debit-l.credit),0) FROM journal_lines l JOIN journals j ON j.id=l.journal_id WHERE j.posted=1"), 0L);
        Row("عدد القيود غير المتوازنة", ScalarLong("SELECT COUNT(*) FROM (SELECT j.id FROM journals j JOIN journal_lines l ON l.journal_id=j.id WHERE j.posted=1 GROUP BY j.id HAVING SUM(l.debit)<>SUM(l.credit)) unbalanced_journals"), 0L);
        // Product stock and value totals are checked against the sums of all movements.
        Row("حركات كمية المخزون", ScalarLong("SELECT COALESCE(SUM(stock),0) FROM products"), ScalarLong("SELECT COALESCE(SUM(qty),0) FROM movements"));
        Row("قيمة حركات المخزون", ScalarLong("SELECT COALESCE(SUM(value),0) FROM products"), ScalarLong("SELECT COALESCE(SUM(value),0) FROM movements"));
        return t;
    }

    /// <summary>
    /// Cashiers see today's non-deleted sales net of returns, limited to their own, and their
    /// drawer is the current shift's expected cash or 0 with no open shift. Other roles see the
    /// balance of account 1100 plus stock value and open receivables, which are zero for cashiers.
    /// </summary>
    public (long Today, long SalesCount, long CashDrawer, long StockValue, long ReceivablesNet) Dashboard()
    {
        var s = Need();
        var today = ScalarLong("SELECT COALESCE(SUM(total-returned),0) FROM documents WHERE kind='sale' AND deleted_at IS NULL AND date=$d AND ($r<>'cashier' OR user_id=$u)", ("d", Today), ("r", s.Role), ("u", s.Id));
        var count = ScalarLong("SELECT COUNT(*) FROM documents WHERE kind='sale' AND deleted_at IS NULL AND date=$d AND ($r<>'cashier' OR user_id=$u)", ("d", Today), ("r", s.Role), ("u", s.Id));
        var cash = s.Role == "cashier" ? CurrentShift is long shift ? ShiftExpected(shift) : 0L : ScalarLong("SELECT COALESCE(SUM(debit-credit),0) FROM journal_lines WHERE account='1100'");
        return (today, count, cash, s.Role == "cashier" ? 0L : ScalarLong("SELECT COALESCE(SUM(value),0) FROM products"), s.Role == "cashier" ? 0L : ScalarLong("SELECT COALESCE(SUM(total-returned-paid),0) FROM documents WHERE kind='sale' AND deleted_at IS NULL"));
    }
    /// <summary>
    /// The permission is stored as JSON under a per-user setting key with an invariant-formatted
    /// id. An empty value, a null deserialization or a JSON error all yield a zero permission with
    /// payment collection off.
    /// </summary>
    private SaleDiscountPermission ReadDiscountPermission(long userId)
    {
        var raw = Setting($"cashier_discount:{userId.ToString(CultureInfo.InvariantCulture)}");
        if (raw.Length == 0) return new(userId, 0, null, null, false, 0, false);
        try { return System.Text.Json.JsonSerializer.Deserialize<SaleDiscountPermission>(raw) ?? new(userId, 0, null, null, false, 0, false); }
        catch (System.Text.Json.JsonException) { return new(userId, 0, null, null, false, 0, false); }
    }
    /// <summary>Return the configured discount terms without checking whether
    /// they are currently active.  <see cref="SaleDiscountAccess"/> is the
    /// authority when saving.</summary>
    public SaleDiscountPermission GetSaleDiscountPermission(long userId)
    {
        Need("admin");
        return ReadDiscountPermission(userId);
    }
    /// <summary>
    /// Resolves the discount the signed-in user may give now. Admins get 10000 basis points (100%)
    /// and Money.Max, other non-cashiers get nothing, and cashiers get their stored terms once
    /// validated.
    /// </summary>
    public SaleDiscountPermission SaleDiscountAccess()
    {
        var actor = Need();
        if (actor.Role == "admin") return new(actor.Id, 10000, null, null, false, Money.Max, false);
        if (actor.Role != "cashier") return new(actor.Id, 0, null, null, false, 0, false);
        var permission = ReadDiscountPermission(actor.Id);
        // A stored all-zero entry is not date-checked, so the payment-collection flag survives
        // without a validity window.
        if (permission.UserId == actor.Id && permission.MaximumBps == 0 && permission.MaximumAmount == 0)
            return new(actor.Id, 0, null, null, false, 0, permission.CollectCustomerPayments);
        // A malformed stored entry must never become an unlimited discount.
        if (permission.UserId != actor.Id || permission.MaximumBps is < 0 or > 10000
            || permission.MaximumAmount < 0
            || !DateTimeOffset.TryParse(permission.StartsAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var from)
            || !DateTimeOffset.TryParse(permission.EndsAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var until))
            return new(actor.Id, 0, null, null, false, 0, false);
        // During replay, the operation timestamp determines a cashier's
        // validity period rather than this device's clock.
        var now = _syncReplay ? DateTimeOffset.Parse(Now, CultureInfo.InvariantCulture) : SynchronizationNow(_syncBinding);
        // Validity is half-open, from inclusive and until exclusive. Outside it only the limits
        // are zeroed, so the other fields, including payment collection, are kept.
        return now >= from && now < until
            ? permission
            : permission with { MaximumBps = 0, MaximumAmount = 0 };
    }
    /// <summary>
    /// A request is either a percentage in basis points or a flat amount, never both, and a zero
    /// request needs no permission.
    /// </summary>
    public void RequireSaleDiscount(int basisPoints, long flatAmount = 0)
    {
        if (basisPoints is < 0 or > 10000 || flatAmount < 0 || (basisPoints > 0 && flatAmount > 0)) throw new BusinessException("الخصم غير صالح.");
        if (basisPoints == 0 && flatAmount == 0) return;
        var limit = SaleDiscountAccess();
        // The matching limit must cover the request, and with Exact it must equal it. For a 1000
        // bp limit, 500 passes normally but throws when Exact is set.
        var allowed = flatAmount > 0
            ? limit.MaximumAmount >= flatAmount && (!limit.Exact || flatAmount == limit.MaximumAmount)
            : limit.MaximumBps >= basisPoints && (!limit.Exact || basisPoints == limit.MaximumBps);
        if (!allowed) throw new BusinessException("هذا الخصم غير مسموح لحسابك أو انتهت مدة العرض.");
    }
    public void SaveSaleDiscountPermission(SaleDiscountPermission permission)
    {
        Need("admin");
        // Reject an invalid amount before starting the synchronized command.
        Money.Valid(permission.MaximumAmount);
        using (BeginSyncCommand(nameof(SaveSaleDiscountPermission), new { permission }))
        {
            // Both limits may not be non-zero together. During an authoritative pull any existing
            // user id is accepted, and otherwise the target must be an active cashier.
            if (permission.MaximumBps is < 0 or > 10000 || permission.MaximumAmount < 0
                || permission.MaximumAmount > 0 && permission.MaximumBps > 0
                || ScalarLong("SELECT COUNT(*) FROM users WHERE id=$id AND ($history=1 OR (role='cashier' AND active=1))", ("id", permission.UserId), ("history", _syncAuthoritativePull ? 1 : 0)) != 1)
                throw new BusinessException("اختر أمين صندوق نشطًا وخصمًا بين 0 و100 بالمئة.");
            if (permission.MaximumBps > 0 || permission.MaximumAmount > 0)
            {
                // The window is required only when a discount is granted. Its parsed bounds are
                // stored as round-trip ("O") UTC strings, which SaleDiscountAccess later parses.
                var (from, until) = InvoiceFilters.Range(permission.StartsAt, permission.EndsAt);
                if (from is null || until is null) throw new BusinessException("حدد بداية ونهاية صلاحية الخصم.");
                // Store an unambiguous UTC instant.
                permission = permission with { StartsAt = from.Value.ToUniversalTime().ToString("O"), EndsAt = until.Value.ToUniversalTime().ToString("O") };
            }
            else permission = new(permission.UserId, 0, null, null, false, 0, permission.CollectCustomerPayments);
            Atomic(() =>
            {
                // The upsert replaces any earlier entry for the same user, and the audit entry
                // records the same JSON.
                Execute("INSERT INTO settings(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value",
                    ("key", $"cashier_discount:{permission.UserId.ToString(CultureInfo.InvariantCulture)}"),
                    ("value", System.Text.Json.JsonSerializer.Serialize(permission)));
                Audit("cashier_discount_permission", System.Text.Json.JsonSerializer.Serialize(permission));
                return 0;
            });
        }
    }
    /// <summary>
    /// A null count list passes through unchanged. Otherwise it must hold 1 to 200 entries with
    /// distinct currency codes compared ordinally.
    /// </summary>
    private IReadOnlyList<ShiftCashCount>? PrepareShiftCounts(long baseAmount, IReadOnlyList<ShiftCashCount>? counts)
    {
        if (counts is null) return null;
        if (counts.Count is < 1 or > 200 || counts.Select(c => c.Currency)
                .Distinct(StringComparer.Ordinal).Count() != counts.Count)
            throw new BusinessException("أدخل عدًّا واحدًا لكل عملة / Enter one cash count per currency.");
        var prepared = counts.Select(c =>
        {
            // For cashiers, a submitted rate different from the configured one is tolerated only
            // when the relative gap is within 1e-12 and both rates convert the amount identically.
            // It is then replaced by the configured rate. Other roles keep their submitted rate.
            if (Need().Role != "cashier") return c;
            var configured = CurrencyRate(c.Currency);
            if (c.Rate != configured && (Math.Abs(c.Rate - configured) > Math.Abs(configured) * .000000000001m
                || Money.Convert(c.Amount, c.Currency, Currency, c.Rate) != Money.Convert(c.Amount, c.Currency, Currency, configured)))
                throw new BusinessException("استخدم سعر الصرف المعتمد / Use the configured exchange rate.");
            return c with { Rate = configured };
        }).ToList();
        var total = 0L;
        foreach (var count in prepared)
        {
            ValidateOriginalCash(count.Amount, count.Currency, count.Rate);
            // Converted amounts are summed with overflow checking and validated after each step.
            // The total must exactly equal the accounting amount, or the call throws.
            total = checked(total + Money.Convert(count.Amount, count.Currency, Currency, count.Rate)); Money.Valid(total);
        }
        if (total != baseAmount) throw new BusinessException("مجموع عدّ العملات لا يطابق المبلغ المحاسبي / Currency counts do not match the accounting amount.");
        // Outside replay, uncounted configured currencies are added at zero. During replay the
        // list is kept as recorded, and the result is sorted ordinally by currency either way.
        if (!_syncReplay)
            // Include every configured currency, at zero when it was not counted.
            foreach (var rate in CurrencyRates())
                if (prepared.All(c => c.Currency != rate.Key)) prepared.Add(new(rate.Key, 0m, rate.Value));
        return prepared.OrderBy(c => c.Currency, StringComparer.Ordinal).ToArray();
    }
    /// <summary>Validate a counted amount in its own currency: it must not be
    /// negative, must fit the currency's minor digits and must convert to the
    /// store currency.</summary>
    private void ValidateOriginalCash(decimal amount, string currency, decimal rate)
    {
        var rule = CurrencyCatalog.Get(currency);
        // The amount must already be rounded to the currency's minor digits, so with two digits
        // 12.345 throws. The conversion result is discarded because the call is made only for its
        // validation.
        if (amount < 0 || decimal.Round(amount, rule.MinorDigits) != amount)
            throw new BusinessException("عدّ النقد غير صالح / Invalid cash count.");
        Money.Valid(Money.Minor(amount, currency));
        Money.Convert(amount, currency, Currency, rate);
    }
    /// <summary>
    /// Amount and rate are written as invariant strings, so decimals keep their exact digits
    /// whatever the culture.
    /// </summary>
    private void SaveShiftCounts(long id, string stage, IReadOnlyList<ShiftCashCount> counts)
    {
        foreach (var count in counts)
            Execute("INSERT INTO shift_cash_counts(shift_id,stage,currency,foreign_amount,rate) VALUES($s,$stage,$c,$a,$r)", ("s", id), ("stage", stage), ("c", count.Currency), ("a", count.Amount.ToString(CultureInfo.InvariantCulture)), ("r", count.Rate.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>Return the counted/expected per-currency state for a shift.</summary>
    public IReadOnlyList<ShiftCashBalance> ShiftCashBalances(long id)
    {
        // SingleOrDefault throws if more than one report comes back, and no report becomes a
        // BusinessException.
        return ReadShiftCashReports(id).SingleOrDefault()?.Currencies
               ?? throw new BusinessException("الوردية غير موجودة أو غير مسموحة / Shift unavailable.");
    }
}
