/*
 * A preview mode that switches on when a marker file exists in the application root, except during
 * smoke runs. While it is on, RequireFullInstallation refuses every call with the same localized
 * BusinessException, and RequireCompany refuses any database path that AllowsCompany rejects.
 * AllowsCompany accepts only an existing .db file under the root's Data/Companies folder, and only
 * if no component from that file up to the root is a reparse point. CompanyFiles applies the same
 * check to list the selectable databases.
 */
using Bravivia.Core;

namespace Bravivia.Desktop;

/// <summary>
/// Restricts the local demo build to the databases inside its own Data\Companies folder.
/// </summary>
internal static class LocalPreview
{
    internal const string Marker = "LOCAL_PREVIEW_ONLY";
    /// <summary>
    /// Evaluated on every read, so creating or deleting the marker takes effect without a restart.
    /// </summary>
    internal static bool Active => IsEnabled(App.Root, App.IsSmoke);

    internal static bool IsEnabled(string root, bool smoke) => !smoke && File.Exists(Path.Combine(root, Marker));

    internal static string Message => L.IsEnglish
        ? "This local preview opens only demo databases in its Data/Companies folder. Use the regular Bravivia application for your existing companies and cloud connection."
        : "هذه المعاينة المحلية تفتح قواعد التجربة داخل مجلد Data/Companies الخاص بها فقط. استخدم تطبيق ميزان الأساسي لشركاتك الحالية والاتصال السحابي.";

    internal static void RequireFullInstallation()
    {
        // Any feature guarded by this call is refused outright while the preview is active.
        if (Active) throw new BusinessException(Message);
    }

    internal static void RequireCompany(string path)
    {
        // Outside the preview every path passes; inside it the path must satisfy AllowsCompany.
        if (Active && !AllowsCompany(App.Root, path)) throw new BusinessException(Message);
    }

    internal static bool AllowsCompany(string root, string path)
    {
        try
        {
            // Trailing separators are trimmed so the equality test in the loop below can match
            // GetDirectoryName output. For example, "C:\App\" becomes "C:\App".
            string appRoot = Path.GetFullPath(root).TrimEnd('\\', '/');
            string companies = Path.GetFullPath(Path.Combine(appRoot, "Data", "Companies"));
            string full = Path.GetFullPath(path);
            // The appended separator stops a sibling folder such as Data\CompaniesOld\x.db from
            // matching the prefix. The extension must be .db, and the file must already exist.
            if (!full.StartsWith(companies + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || !Path.GetExtension(full).Equals(".db", StringComparison.OrdinalIgnoreCase)
                || !File.Exists(full)) return false;
            // Require every component from the file up to and including the application root to be
            // non-reparse, so a junction cannot redirect the Data\Companies folder.
            for (string? current = full;
                current is not null && current.Length >= appRoot.Length;
                current = Path.GetDirectoryName(current))
            {
                // Trace for root C:\App and file C:\App\Data\Companies\a.db: it checks a.db, then
                // Companies, then Data, then App, and App equals the root, so the result is true.
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false;
                if (current.Equals(appRoot, StringComparison.OrdinalIgnoreCase)) return true;
            }
            // Reached when the walk drops below the root's length without meeting the root.
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return false; }
    }

    internal static IReadOnlyList<string> CompanyFiles(string root)
    {
        string folder = Path.Combine(root, "Data", "Companies");
        // A missing folder yields an empty list. Results are sorted case-insensitively so the
        // order is stable.
        return Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*.db").Where(p => AllowsCompany(root, p))
                .Order(StringComparer.OrdinalIgnoreCase).ToArray()
            : [];
    }
}
