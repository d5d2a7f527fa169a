using System.Diagnostics;
using Bravivia.Core;

namespace Bravivia.Desktop;

/// <summary>
/// --benchmark --company PATH --output FILE: makes a throwaway company at PATH, opens it and times
/// one visit to each sidebar section, one "section milliseconds" line each in FILE. An existing
/// PATH is refused, so the benchmark never opens a company outside the commercial check.
/// </summary>
internal static class NavigationBenchmark
{
    /// <summary>The administrator's sidebar sections, each by its id and page.</summary>
    internal static (string Id, Action Open)[] Sections(MainWindow w) =>
        [("Dashboard", w.Dashboard), ("POS", w.Pos), ("Products", w.Products), ("Inventory", w.Inventory), ("Purchases", w.Purchases), ("Contacts", w.Contacts),
         ("Assets", w.Assets), ("Accounting", w.Accounting), ("Reports", w.Reports), ("Invoices", w.Invoices), ("Cash", w.Cash), ("Settings", w.Settings)];

    internal static string? Value(string[] args, string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

    public static int Run(string[] args)
    {
        var company = Path.GetFullPath(Value(args, "--company") ?? Path.Combine(Path.GetTempPath(), "bravivia-benchmark-" + Guid.NewGuid().ToString("N") + ".db"));
        if (File.Exists(company)) throw new BusinessException("The benchmark makes its own company; choose a path where no file exists.");
        var output = Path.GetFullPath(Value(args, "--output") ?? Path.ChangeExtension(company, ".txt"));
        using var store = Store.Create(company, "Benchmark", "USD", "admin", "Benchmark123");
        store.Login("admin", "Benchmark123");
        var window = Smoke.Main(store);
        try
        {
            var lines = Sections(window).Select(section =>
            {
                var watch = Stopwatch.StartNew();
                section.Open(); Smoke.Pump(window);
                return section.Id + " " + watch.Elapsed.TotalMilliseconds.ToString("0.0", CultureInfo.InvariantCulture);
            }).ToList();
            File.WriteAllLines(output, lines);
            return 0;
        }
        finally { window.FinishSmoke(); }
    }
}
