using System.Data;
using System.Globalization;

namespace Bravivia.Core;

public sealed partial class Store
{
    /// <summary>
    /// One report of the Reports page over a day range; the ledger needs an account. Ledger, sales
    /// and purchase rows carry the document they came from in "رقم السند" (0 when none) and its
    /// label in "المستند" ("الفاتورة …" / "المرتجع …"), so the page can open it.
    /// </summary>
    public DataTable Report(string kind, DateTime from, DateTime to, string? account = null)
    {
        string f = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), t = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (kind != "ledger") return kind switch
        {
            "trial" => TrialBalance(t),
            "income" => IncomeStatement(f, t),
            "balance" => BalanceSheet(t),
            "sales" or "purchases" => Sources(InvoiceRegister(kind == "sales" ? "sale" : "purchase", f, t), r => ((long)r["الرقم"], "الفاتورة " + r["الفاتورة"])),
            "stock" => InventoryReport(),
            "movements" => StockMovements(f, t),
            "reconcile" => Reconciliation(),
            _ => throw new BusinessException("نوع التقرير غير معروف."),
        };
        if (string.IsNullOrEmpty(account)) throw new BusinessException("اختر الحساب.");
        var ledger = Ledger(account, f, t);
        var documents = Table("SELECT j.id,COALESCE(d.id,0) AS document,j.source,COALESCE(d.number,'') AS number FROM journals j LEFT JOIN documents d ON d.id=j.document_id WHERE j.posted=1 AND j.date BETWEEN $f AND $t", ("f", f), ("t", t))
            .Rows.Cast<DataRow>().ToDictionary(r => (long)r["id"], r => ((long)r["document"], (r["source"] as string) switch
            {
                "sale" or "purchase" => "الفاتورة " + r["number"],
                "return" => "المرتجع " + r["number"],
                _ => "",
            }));
        return Sources(ledger, r => documents.GetValueOrDefault((long)r["القيد"], (0L, "")));
    }

    static DataTable Sources(DataTable table, Func<DataRow, (long Id, string Label)> source)
    {
        table.Columns.Add("رقم السند", typeof(long));
        table.Columns.Add("المستند", typeof(string));
        foreach (DataRow row in table.Rows) (row["رقم السند"], row["المستند"]) = source(row);
        return table;
    }

    /// <summary>The line under a report that says what it shows; the page prints it as the title.</summary>
    public string ReportSummary(string kind) => kind switch
    {
        "trial" => "ميزان المراجعة: أرصدة الحسابات المعتمدة حتى تاريخ النهاية.",
        "ledger" => "دفتر الأستاذ: حركات الحساب المختار خلال الفترة مع الرصيد الجاري.",
        "income" => "الأرباح والخسائر: الإيرادات والمصروفات المعتمدة خلال الفترة.",
        "balance" => "الميزانية العمومية: الأصول والالتزامات وحقوق الملكية حتى تاريخ النهاية.",
        "sales" => "المبيعات: فواتير البيع خلال الفترة.",
        "purchases" => "المشتريات: فواتير الشراء خلال الفترة.",
        "stock" => "تقييم المخزون الحالي: الكميات والقيم الآن.",
        "movements" => "حركات المخزون خلال الفترة.",
        "reconcile" => "مطابقة السجلات: الدفتر مقابل السجلات التفصيلية.",
        _ => throw new BusinessException("نوع التقرير غير معروف."),
    };
}
