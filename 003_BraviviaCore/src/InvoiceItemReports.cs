/*
 * Filters invoice item lines by category and can roll them up per category. Select copies matching
 * rows into a clone; when grouped, it builds a new table with one row per category, ordered
 * ordinally, holding its line count and the sum of each amount column the lines carry.
 */
using System.Data;
using System.Globalization;

namespace Bravivia.Core;

public sealed record InvoiceItemActivity(DataTable Lines, long UnallocatedLegacyReturns) {
    public IReadOnlyList<string> Categories { get; init; } = [];
}

public static class InvoiceItemReports {
    public static readonly string[] AmountColumns = ["الصافي", "الضريبة", "الإجمالي", "التكلفة", "مجمل الربح"];
    public static DataTable Select(DataTable lines, string? category, bool grouped) {
        var selected = lines.Clone();
        foreach (DataRow row in lines.Rows)
            if (category is null || string.Equals((string)row["التصنيف"], category, StringComparison.Ordinal)) selected.ImportRow(row);
        if (!grouped) return selected;
        var table = new DataTable();
        table.Columns.Add("التصنيف");
        table.Columns.Add("عدد الحركات", typeof(long));
        var columns = AmountColumns.Where(selected.Columns.Contains).ToArray();
        foreach (var column in columns) table.Columns.Add(column, typeof(long));
        foreach (var group in selected.Rows.Cast<DataRow>().GroupBy(r => (string)r["التصنيف"], StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal)) {
            var row = table.NewRow();
            row["التصنيف"] = group.Key;
            row["عدد الحركات"] = group.LongCount();
            // Sums as long, e.g. two lines with net 150 and 250 give 400.
            foreach (var column in columns) row[column] = group.Sum(r => Convert.ToInt64(r[column], CultureInfo.InvariantCulture));
            table.Rows.Add(row);
        }
        return table;
    }
}
