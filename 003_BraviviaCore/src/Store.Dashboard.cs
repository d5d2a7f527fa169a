/*
 * Builds the sales dashboard and its drill-down tables for the current user, taking the period
 * from the from/to strings. BusinessDashboard runs every query inside one Atomic call and collects
 * headline totals, invoice status counts, daily trends, product and category rankings, and a
 * comparison with the preceding period. Managers see costs, profit and the inventory and balance
 * figures. Any other role gets those fields zeroed or those columns removed. Each query limits
 * cashiers to documents they created by comparing the bound role and user. The smaller methods
 * after it feed the dashboard's detail lists from the same period arguments.
 */
#pragma warning disable CS8981
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using MySqlConnector;
namespace Bravivia.Core;

public sealed partial class Store : IDisposable
{
    /// <summary>
    /// Returns one DashboardData for the period. productSort chooses the ranking of the products
    /// table, and "profit" is accepted only from managers.
    /// </summary>
    public DashboardData BusinessDashboard(string from, string to, string productSort = "quantity")
    {
        var u = Need();
        var (start, end) = InsightRange(from, to);
        // Both "admin" and "accountant" count as managers here. This flag decides whether any
        // cost, profit, inventory or balance figure is filled.
        var admin = u.Role is "admin" or "accountant";
        // Only one of these three fixed SQL expressions is ever appended to the products query's
        // ORDER BY. Any other value throws before a query runs, including "profit" from a
        // non-manager.
        string order = productSort switch
        {
            "quantity" => "SUM(e.qty)",
            "revenue" => "SUM(e.revenue)",
            "profit" when admin => "SUM(e.revenue-e.cost)",
            _ => throw new BusinessException("ترتيب الأصناف غير صالح.")
        };
        // Shared bindings for most queries below. The role and user pair drives the clause that
        // shows cashiers only their own sale documents.
        var args = new (string, object?)[] { ("f", from), ("t", to), ("role", u.Role), ("user", u.Id) };
        return Atomic(() =>
        {
            // Revenue is net credit on account 4000 and cost is net debit on account 5000. Only
            // posted sale and return journals of sale documents dated in the period count, so
            // returns lower both totals.
            var totals = Table("SELECT COALESCE(SUM(CASE WHEN l.account='4000' THEN l.credit-l.debit ELSE 0 END),0) revenue,COALESCE(SUM(CASE WHEN l.account='5000' THEN l.debit-l.credit ELSE 0 END),0) cost FROM journals j JOIN documents d ON d.id=j.document_id JOIN journal_lines l ON l.journal_id=j.id WHERE j.posted=1 AND j.source IN('sale','return') AND d.kind='sale' AND j.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user)", args).Rows[0];
            // Returns up to 500 latest invoices of the period, leaving out ones deleted by the
            // period end. Paid and returned amounts are summed only up to the period end, so the
            // figures reflect the state as of that date.
            var invoices = Table(
                "SELECT d.id AS 'الرقم',d.number AS 'الفاتورة',d.date AS 'التاريخ',COALESCE(c.name,'نقدي') AS 'العميل',d.total AS 'الإجمالي',COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.document_id=d.id AND p.date<=$t),0) AS 'المدفوع',COALESCE((SELECT SUM(r.total) FROM returns r WHERE r.document_id=d.id AND r.date<=$t),0) AS 'المرتجع' FROM documents d LEFT JOIN contacts c ON c.id=d.contact_id WHERE d.kind='sale' AND (d.deleted_at IS NULL OR d.deleted_at>$t) AND d.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user) ORDER BY d.id DESC LIMIT 500",
                args);
            invoices.Columns.Add("الحالة");
            foreach (DataRow r in invoices.Rows)
            {
                // Amount still owed: total minus returned minus paid. For example 1000 − 200 − 800
                // = 0.
                var due = (long)r["الإجمالي"] - (long)r["المرتجع"] - (long)r["المدفوع"];
                // A fully returned invoice is marked first. Otherwise zero due means settled, no
                // payment means unpaid, and anything else is partial. The example above (1000, 200
                // returned, 800 paid) is settled.
                r["الحالة"] = (long)r["المرتجع"] == (long)r["الإجمالي"] ? "مرتجعة بالكامل" : due == 0 ? "مسددة" : (long)r["المدفوع"] == 0 ? "غير مسددة" : "مسددة جزئيًا";
            }
            // Uses the same invoice filter and as-of sums as the list above, but counts over every
            // matching invoice rather than only the 500 shown. SQLite evaluates comparisons to 0
            // or 1, so SUM of a condition counts the rows that meet it.
            var invoiceStats = Table("WITH invoice AS(SELECT d.total,COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.document_id=d.id AND p.date<=$t),0) paid,COALESCE((SELECT SUM(r.total) FROM returns r WHERE r.document_id=d.id AND r.date<=$t),0) returned FROM documents d WHERE d.kind='sale' AND (d.deleted_at IS NULL OR d.deleted_at>$t) AND d.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user)) SELECT COUNT(*) n,COALESCE(AVG(total),0) average,COALESCE(SUM(returned=total),0) returned,COALESCE(SUM(returned<total AND total-returned-paid=0),0) paid,COALESCE(SUM(returned<total AND total-returned-paid>0 AND paid=0),0) unpaid,COALESCE(SUM(returned<total AND total-returned-paid>0 AND paid>0),0) partial FROM invoice", args).Rows[0];
            // One row per journal date, with net revenue and cost from the same accounts and
            // filters as the totals.
            var trends = Table("SELECT j.date AS 'التاريخ',SUM(CASE WHEN l.account='4000' THEN l.credit-l.debit ELSE 0 END) AS 'المبيعات',SUM(CASE WHEN l.account='5000' THEN l.debit-l.credit ELSE 0 END) AS 'التكلفة' FROM journals j JOIN documents d ON d.id=j.document_id JOIN journal_lines l ON l.journal_id=j.id WHERE j.posted=1 AND j.source IN('sale','return') AND d.kind='sale' AND j.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user) GROUP BY j.date ORDER BY j.date", args);
            trends.Columns.Add("الربح", typeof(long));
            // Daily profit is revenue minus cost. It is computed here so non-managers can have the
            // column dropped later.
            foreach (DataRow r in trends.Rows) r["الربح"] = (long)r["المبيعات"] - (long)r["التكلفة"];
            // Each sale line counts as a positive event and each allocated return line as a
            // negative one, so the sums are net of returns. Quantities are stored in thousandths,
            // so 2500 becomes 2.5. Active products with no events still appear with zeros because
            // of the LEFT JOIN. The note column is set when any event lacks a known cost.
            var products = Table(
                "WITH events AS(\n  SELECT l.product_id,a.category,l.qty AS qty,l.net AS revenue,l.cost AS cost,a.cost_known FROM document_lines l JOIN documents d ON d.id=l.document_id JOIN line_analytics a ON a.line_id=l.id WHERE d.kind='sale' AND d.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user)\n  UNION ALL\n  SELECT l.product_id,a.category,-x.qty,-x.net,-x.cost,a.cost_known FROM return_line_analytics x JOIN returns r ON r.id=x.return_id JOIN documents d ON d.id=r.document_id JOIN document_lines l ON l.id=x.line_id JOIN line_analytics a ON a.line_id=l.id WHERE d.kind='sale' AND r.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user)\n) SELECT p.id AS 'الرقم',p.name AS 'الصنف',p.unit AS 'الوحدة',COALESCE(SUM(e.qty),0)/1000.0 AS 'الكمية',COALESCE(SUM(e.revenue),0) AS 'الإيراد',COALESCE(SUM(e.cost),0) AS 'التكلفة',COALESCE(SUM(e.revenue-e.cost),0) AS 'مجمل الربح',CASE WHEN MIN(e.cost_known)=0 THEN 'تكلفة مفقودة / صفرية' ELSE '' END AS 'ملاحظة' FROM products p LEFT JOIN events e ON e.product_id=p.id WHERE p.active=1 OR e.product_id IS NOT NULL GROUP BY p.id ORDER BY " + order + " DESC LIMIT 500",
                args);
            // Uses the same net events grouped by category, with an empty category shown as the
            // uncategorised label. Only categories that have events appear here, unlike the
            // products query.
            var categories = Table("WITH events AS(\n  SELECT l.product_id,a.category,l.qty AS qty,l.net AS revenue,l.cost AS cost,a.cost_known FROM document_lines l JOIN documents d ON d.id=l.document_id JOIN line_analytics a ON a.line_id=l.id WHERE d.kind='sale' AND d.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user)\n  UNION ALL\n  SELECT l.product_id,a.category,-x.qty,-x.net,-x.cost,a.cost_known FROM return_line_analytics x JOIN returns r ON r.id=x.return_id JOIN documents d ON d.id=r.document_id JOIN document_lines l ON l.id=x.line_id JOIN line_analytics a ON a.line_id=l.id WHERE d.kind='sale' AND r.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user)\n) SELECT CASE category WHEN '' THEN 'غير مصنف' ELSE category END AS 'التصنيف',SUM(qty)/1000.0 AS 'الكمية',SUM(revenue) AS 'الإيراد',SUM(cost) AS 'التكلفة',SUM(revenue-cost) AS 'مجمل الربح' FROM events GROUP BY category ORDER BY SUM(revenue) DESC", args);
            var inventory = new DataTable();
            var inventoryCategories = new DataTable();
            // These stay zero for non-managers, who skip the block below.
            long inventoryValue = 0, receivables = 0, payables = 0, assetCost = 0, depreciation = 0,
                pendingDepreciation = 0, expenses = 0;
            decimal availableQuantity = 0;
            if (admin)
            {
                // Available stock adds only positive lot quantities whose expiry is missing or not
                // before today. Movement is the sold quantity in the period, taken from negative
                // sale movements and turned positive.
                inventory = Table(
                    "SELECT p.id AS 'الرقم',p.name AS 'الصنف',CASE p.category WHEN '' THEN 'غير مصنف' ELSE p.category END AS 'التصنيف',p.unit AS 'الوحدة',p.stock/1000.0 AS 'الرصيد',COALESCE((SELECT SUM(MAX(l.qty,0)) FROM stock_lots l WHERE l.product_id=p.id AND (l.expiry IS NULL OR l.expiry>=$today)),0)/1000.0 AS 'المتاح',p.value AS 'القيمة',p.minimum/1000.0 AS 'الحد الأدنى',COALESCE((SELECT SUM(-m.qty)/1000.0 FROM movements m JOIN documents d ON d.id=m.document_id WHERE m.product_id=p.id AND d.kind='sale' AND m.qty<0 AND m.date BETWEEN $f AND $t),0) AS 'حركة الفترة',p.active AS active FROM products p WHERE p.kind IN('stock','raw') ORDER BY p.value DESC",
                    new (string, object?)[] { ("today", Today), ("f", from), ("t", to) });
                inventory.Columns.Add("الحالة");
                inventory.Columns.Add("الحركة");
                foreach (DataRow r in inventory.Rows)
                {
                    var quantity = Convert.ToDecimal(r["المتاح"], CultureInfo.InvariantCulture);
                    var movement = Convert.ToDecimal(r["حركة الفترة"], CultureInfo.InvariantCulture);
                    // Status checks run in this order: archived if inactive, out of stock if
                    // nothing is available, low if at or below the minimum, otherwise available.
                    r["الحالة"] = (long)r["active"] == 0 ? "مؤرشف" : quantity <= 0 ? "نفد" : quantity <= Convert.ToDecimal(r["الحد الأدنى"], CultureInfo.InvariantCulture) ? "منخفض" : "متاح";
                    // quantity / movement × days is the number of days current stock would last at
                    // the period's sales rate. For example, 90 available after 30 sold over 30
                    // days gives 90, which is marked slow.
                    r["الحركة"] = movement == 0 ? "دون حركة" : quantity / movement * (end.DayNumber - start.DayNumber + 1) >= 90 ? "بطيئة — تغطية 90 يومًا" : "متحرك";
                    // Only active products add to the available total. Archived rows still count
                    // toward inventoryValue below.
                    availableQuantity += (long)r["active"] == 1 ? quantity : 0;
                }
                // The active flag was only needed for the status, so it is removed before the
                // table is returned.
                inventory.Columns.Remove("active");
                inventoryValue = inventory.Rows.Cast<DataRow>().Sum(r => (long)r["القيمة"]);
                inventoryCategories = Table("SELECT CASE category WHEN '' THEN 'غير مصنف' ELSE category END AS 'التصنيف',SUM(value) AS 'القيمة' FROM products WHERE kind IN('stock','raw') GROUP BY category ORDER BY SUM(value) DESC");
                // Receivables, payables and the fixed-asset figures cover every document and
                // asset, not just the period.
                receivables = ScalarLong("SELECT COALESCE(SUM(total-returned-paid),0) FROM documents WHERE kind='sale'");
                payables = ScalarLong("SELECT COALESCE(SUM(total-returned-paid),0) FROM documents WHERE kind='purchase'");
                assetCost = ScalarLong("SELECT COALESCE(SUM(cost),0) FROM fixed_assets");
                depreciation = ScalarLong("SELECT COALESCE(SUM(amount),0) FROM asset_depreciation");
                pendingDepreciation = PendingDepreciation(Today);
                // Expenses are net debits on expense accounts other than 5000, which is already
                // counted as cost, in posted journals of the period. This query has no cashier
                // clause.
                expenses = ScalarLong("SELECT COALESCE(SUM(l.debit-l.credit),0) FROM journal_lines l JOIN journals j ON j.id=l.journal_id JOIN accounts a ON a.code=l.account WHERE j.posted=1 AND a.type='expense' AND a.code<>'5000' AND j.date BETWEEN $f AND $t", args);
            }
            // The comparison period has the same length and ends the day before start. For a 7-day
            // range it is the 7 days just before it.
            var span = end.DayNumber - start.DayNumber + 1;
            var previousEnd = start == DateOnly.MinValue ? start : start.AddDays(-1);
            // If there are too few days before DateOnly.MinValue to fit a full span, the previous
            // window starts at MinValue instead.
            var previousStart = previousEnd.DayNumber >= span - 1 ? previousEnd.AddDays(1 - span) : DateOnly.MinValue;
            var previousRevenue = ScalarLong("SELECT COALESCE(SUM(l.credit-l.debit),0) FROM journals j JOIN documents d ON d.id=j.document_id JOIN journal_lines l ON l.journal_id=j.id WHERE j.posted=1 AND j.source IN('sale','return') AND d.kind='sale' AND l.account='4000' AND j.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user)",
                ("f", previousStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), ("t", previousEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), ("role", u.Role), ("user", u.Id));
            var discounts = ScalarLong("SELECT COALESCE(SUM(a.discount),0) FROM line_analytics a JOIN document_lines l ON l.id=a.line_id JOIN documents d ON d.id=l.document_id WHERE d.kind='sale' AND d.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user)", args);
            var returns = ScalarLong("SELECT COALESCE(SUM(r.total),0) FROM returns r JOIN documents d ON d.id=r.document_id WHERE d.kind='sale' AND r.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user)", args);
            // Refunds are negative sale payments not flagged as change, turned positive.
            var refunds = ScalarLong("SELECT COALESCE(SUM(-p.amount),0) FROM payments p JOIN documents d ON d.id=p.document_id WHERE d.kind='sale' AND p.amount<0 AND p.is_change=0 AND p.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user)", args);
            // Returns with no per-line allocation are missing from the product and category
            // events. They are reported separately so the gap is visible.
            var unallocatedReturns = ScalarLong("SELECT COALESCE(SUM(r.total),0) FROM returns r JOIN documents d ON d.id=r.document_id WHERE d.kind='sale' AND r.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user) AND NOT EXISTS(SELECT 1 FROM return_line_analytics x WHERE x.return_id=r.id)", args);
            // Counts distinct products sold in the period without a known cost. It is computed
            // only for managers and ignores the cashier clause.
            var missingCosts = admin ? ScalarLong("SELECT COUNT(DISTINCT l.product_id) FROM document_lines l JOIN line_analytics a ON a.line_id=l.id JOIN documents d ON d.id=l.document_id WHERE d.kind='sale' AND d.date BETWEEN $f AND $t AND a.cost_known=0", args) : 0;
            if (!admin)
            {
                trends.Columns.Remove("التكلفة");
                trends.Columns.Remove("الربح");
                // Non-managers lose the cost and profit columns. Only the products table has the
                // note column, hence the Contains check.
                foreach (var table in new[] { products, categories })
                {
                    table.Columns.Remove("التكلفة");
                    table.Columns.Remove("مجمل الربح");
                    if (table.Columns.Contains("ملاحظة")) table.Columns.Remove("ملاحظة");
                }
            }
            if (admin)
            {
                invoices.Columns.Add("مجمل الربح", typeof(long));
                // Adding net credit on 4000 and net credit on 5000 gives revenue minus cost per
                // invoice. For example, 1000 credited to 4000 and 600 debited to 5000 give 400.
                var invoiceProfit = Table("SELECT j.document_id,SUM(CASE l.account WHEN '4000' THEN l.credit-l.debit WHEN '5000' THEN l.credit-l.debit ELSE 0 END) profit FROM journals j JOIN documents d ON d.id=j.document_id JOIN journal_lines l ON l.journal_id=j.id WHERE d.kind='sale' AND d.date BETWEEN $f AND $t AND j.source IN('sale','return') AND j.posted=1 AND j.date<=$t GROUP BY j.document_id", args)
                    .Rows.Cast<DataRow>()
                    .ToDictionary(r => (long)r[0], r => (long)r[1]);
                // Invoices with no posted sale journal get 0.
                foreach (DataRow r in invoices.Rows) r["مجمل الربح"] = invoiceProfit.GetValueOrDefault((long)r["الرقم"]);
            }
            return new DashboardData
            {
                From = from,
                To = to,
                CanSeeCosts = admin,
                Revenue = (long)totals["revenue"],
                Cost = admin ? (long)totals["cost"] : 0,
                PreviousRevenue = start == DateOnly.MinValue ? 0 : previousRevenue,
                Invoices = Convert.ToInt32(invoiceStats["n"], CultureInfo.InvariantCulture),
                Paid = Convert.ToInt32(invoiceStats["paid"], CultureInfo.InvariantCulture),
                Unpaid = Convert.ToInt32(invoiceStats["unpaid"], CultureInfo.InvariantCulture),
                Partial = Convert.ToInt32(invoiceStats["partial"], CultureInfo.InvariantCulture),
                ReturnedInvoices = Convert.ToInt32(invoiceStats["returned"], CultureInfo.InvariantCulture),
                AverageInvoice = Money.Round(Convert.ToDecimal(invoiceStats["average"], CultureInfo.InvariantCulture)),
                Discounts = discounts,
                Returns = returns,
                Refunds = refunds,
                Expenses = expenses,
                InventoryValue = inventoryValue,
                AvailableQuantity = availableQuantity,
                Receivables = receivables,
                Payables = payables,
                AssetCost = assetCost,
                Depreciation = depreciation,
                PendingDepreciation = pendingDepreciation,
                MissingCosts = (int)missingCosts,
                UnallocatedLegacyReturns = unallocatedReturns,
                Trends = trends,
                Products = products,
                Categories = categories,
                RecentInvoices = invoices,
                Inventory = inventory,
                InventoryCategories = inventoryCategories
            };
        });
    }
    /// <summary>
    /// Lists up to 20 active products with the lowest net sold quantity, returns included. Products
    /// that never sold rank first with 0, and ties are ordered by name.
    /// </summary>
    public DataTable LeastSellingProducts(string from, string to)
    {
        var u = Need();
        // Only called for its side effects; the returned range is not used here.
        InsightRange(from, to);
        var table = Table("WITH events AS(\n  SELECT l.product_id,a.category,l.qty AS qty,l.net AS revenue,l.cost AS cost,a.cost_known FROM document_lines l JOIN documents d ON d.id=l.document_id JOIN line_analytics a ON a.line_id=l.id WHERE d.kind='sale' AND d.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user)\n  UNION ALL\n  SELECT l.product_id,a.category,-x.qty,-x.net,-x.cost,a.cost_known FROM return_line_analytics x JOIN returns r ON r.id=x.return_id JOIN documents d ON d.id=r.document_id JOIN document_lines l ON l.id=x.line_id JOIN line_analytics a ON a.line_id=l.id WHERE d.kind='sale' AND r.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user)\n) SELECT p.id AS 'الرقم',p.name AS 'الصنف',p.unit AS 'الوحدة',COALESCE(SUM(e.qty),0)/1000.0 AS 'الكمية',COALESCE(SUM(e.revenue),0) AS 'الإيراد',COALESCE(SUM(e.revenue-e.cost),0) AS 'مجمل الربح' FROM products p LEFT JOIN events e ON e.product_id=p.id WHERE p.active=1 GROUP BY p.id ORDER BY COALESCE(SUM(e.qty),0),p.name LIMIT 20",
            new (string, object?)[] { ("f", from), ("t", to), ("role", u.Role), ("user", u.Id) });
        // Only cashiers lose the profit column here, so non-manager roles other than cashier keep
        // it.
        if (u.Role == "cashier") table.Columns.Remove("مجمل الربح");
        return table;
    }
    /// <summary>
    /// Drill-down for a dashboard cell. It lists sale invoices dated in the period or having a
    /// return in it, optionally narrowed to one date, product or category. Null filters are
    /// ignored. Paid and returned come from the document's stored columns rather than as-of sums.
    /// </summary>
    public DataTable DashboardInvoiceDetails(string from, string to, long? productId = null, string? category = null, string? date = null)
    {
        var u = Need();
        InsightRange(from, to);
        // The uncategorised label is mapped back to an empty category, so a click on that label
        // matches lines whose category is empty.
        return Table(
            "SELECT d.id AS 'الرقم',d.number AS 'الفاتورة',d.date AS 'التاريخ',COALESCE(c.name,'نقدي') AS 'العميل',d.total AS 'الإجمالي',d.paid AS 'المدفوع',d.returned AS 'المرتجع' FROM documents d LEFT JOIN contacts c ON c.id=d.contact_id WHERE d.kind='sale' AND (d.date BETWEEN $f AND $t OR EXISTS(SELECT 1 FROM returns r WHERE r.document_id=d.id AND r.date BETWEEN $f AND $t)) AND ($date IS NULL OR d.date=$date OR EXISTS(SELECT 1 FROM returns r WHERE r.document_id=d.id AND r.date=$date)) AND ($role<>'cashier' OR d.user_id=$user) AND EXISTS(SELECT 1 FROM document_lines l JOIN line_analytics a ON a.line_id=l.id WHERE l.document_id=d.id AND ($p IS NULL OR l.product_id=$p) AND ($c IS NULL OR a.category=$c OR $c='غير مصنف' AND a.category='')) ORDER BY d.id DESC LIMIT 1000",
            ("f", from), ("t", to), ("date", date), ("role", u.Role), ("user", u.Id), ("p", productId), ("c", category));
    }
    /// <summary>
    /// Lists up to 1000 returns against sale invoices, dated by the return's own date, newest
    /// first.
    /// </summary>
    public DataTable DashboardReturns(string from, string to)
    {
        var u = Need();
        InsightRange(from, to);
        return Table("SELECT d.id AS 'الرقم',d.number AS 'الفاتورة',r.date AS 'التاريخ',r.total AS 'الإجمالي',r.reason AS 'السبب' FROM returns r JOIN documents d ON d.id=r.document_id WHERE d.kind='sale' AND r.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user) ORDER BY r.id DESC LIMIT 1000", ("f", from), ("t", to), ("role", u.Role), ("user", u.Id));
    }
    /// <summary>
    /// Lists up to 1000 refund payments, selected with the same rule as the Refunds total, newest
    /// first, with amounts shown positive.
    /// </summary>
    public DataTable DashboardRefunds(string from, string to)
    {
        var u = Need();
        InsightRange(from, to);
        return Table("SELECT d.id AS 'الرقم',d.number AS 'الفاتورة',p.date AS 'التاريخ',p.method AS 'الطريقة',-p.amount AS 'الإجمالي' FROM payments p JOIN documents d ON d.id=p.document_id WHERE d.kind='sale' AND p.amount<0 AND p.is_change=0 AND p.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user) ORDER BY p.id DESC LIMIT 1000", ("f", from), ("t", to), ("role", u.Role), ("user", u.Id));
    }
}
