/*
 * Filters invoice rows by free-text search and a creation-time window. LocalBounds turns local
 * dates and HH:mm times in a given zone into UTC round-trip strings, which Range parses back into
 * offsets and checks for order. Select applies Matches and that range to each row and copies the
 * rows that pass into an empty clone of the table. NormalizeSearch maps Arabic-Indic digits to
 * ASCII so typed text and cell values compare alike.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Bravivia.Core;

public static class InvoiceFilters {
    /// <summary>
    /// Returns no bounds when both times are blank; otherwise a blank side defaults to 00:00 or
    /// 23:59. The end gets one extra minute so it is exclusive: toTime 17:30 yields a bound at
    /// 17:31 local, so invoices made during 17:30 are kept.
    /// </summary>
    public static (string? From, string? Before) LocalBounds(DateTime fromDate, DateTime toDate, string? fromTime, string? toTime, TimeZoneInfo zone) {
        if (string.IsNullOrWhiteSpace(fromTime) && string.IsNullOrWhiteSpace(toTime)) return (null, null);
        DateTime Local(DateTime date, string? text, string fallback) {
            text = NormalizeSearch(string.IsNullOrWhiteSpace(text) ? fallback : text);
            if (!TimeOnly.TryParseExact(text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
                throw new BusinessException("أدخل الساعة بصيغة HH:mm بين 00:00 و23:59.");
            var local = DateTime.SpecifyKind(date.Date.Add(time.ToTimeSpan()), DateTimeKind.Unspecified);
            // Skipped or repeated clock times have no single UTC instant, so they are refused.
            if (zone.IsInvalidTime(local) || zone.IsAmbiguousTime(local)) throw new BusinessException("هذا الوقت يتأثر بتغيير التوقيت الصيفي. اختر وقتًا غير ملتبس.");
            return TimeZoneInfo.ConvertTimeToUtc(local, zone);
        }
        var from = Local(fromDate, fromTime, "00:00").ToString("O", CultureInfo.InvariantCulture);
        var before = Local(toDate, toTime, "23:59").AddMinutes(1).ToString("O", CultureInfo.InvariantCulture);
        // Validates the pair, so a single day from 18:00 to 09:00 throws.
        Range(from, before);
        return (from, before);
    }
    public static string NormalizeSearch(string? value) {
        var result = new System.Text.StringBuilder();
        // Both digit blocks map by their offset from their own zero, e.g. U+0663 becomes '3'.
        foreach (var c in (value ?? "").Trim()) result.Append(c is >= '\u0660' and <= '\u0669' ? (char)('0' + c - '\u0660') : c is >= '\u06F0' and <= '\u06F9' ? (char)('0' + c - '\u06F0') : c);
        return result.ToString();
    }
    public static bool Matches(DataRow row, string? search) {
        var text = NormalizeSearch(search);
        return text.Length == 0 || new[] { "الرقم", "الفاتورة", "الجهة", "المستخدم", "الحالة" }.Any(column => row.Table.Columns.Contains(column) && NormalizeSearch(Convert.ToString(row[column], CultureInfo.InvariantCulture)).Contains(text, StringComparison.OrdinalIgnoreCase));
    }
    public static (DateTimeOffset? From, DateTimeOffset? Before) Range(string? fromAt, string? beforeAt) {
        DateTimeOffset? Parse(string? value) {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // An explicit Z or ±hh:mm suffix is required so no string is read with the machine's
            // local offset.
            if (!Regex.IsMatch(value, @"(?:Z|[+-]\d{2}:\d{2})$") || !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) throw new BusinessException("أدخل فترة وقت صحيحة تتضمن المنطقة الزمنية.");
            return parsed;
        }
        var from = Parse(fromAt);
        var before = Parse(beforeAt);
        if (from is not null && before is not null && from >= before) throw new BusinessException("تاريخ ووقت النهاية يجب أن يكونا بعد البداية.");
        return (from, before);
    }
    public static DataTable Select(DataTable table, string? search, string? fromAt, string? beforeAt) {
        var range = Range(fromAt, beforeAt);
        var rows = table.Clone();
        foreach (DataRow row in table.Rows) {
            if (!Matches(row, search)) continue;
            if (range.From is not null || range.Before is not null) {
                // When any bound is set, rows whose creation time fails to parse are dropped.
                if (!DateTimeOffset.TryParse(Convert.ToString(row["وقت الإنشاء"], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)) continue;
                if (range.From is not null && at < range.From) continue;
                if (range.Before is not null && at >= range.Before) continue;
            }
            rows.ImportRow(row);
        }
        return rows;
    }
}
