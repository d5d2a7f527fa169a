using Bravivia.Core;

namespace Bravivia.Desktop;

/// <summary>
/// --mysql-ui-smoke [--smoke-output DIR]: a company in a new database of this computer's MySQL
/// server (LocalMySql), with a sale and an unpaid purchase, and every sidebar page of the main
/// window opened on it. Failures are written to mysql-ui-results.txt; the exit code is 0 or 1.
/// </summary>
internal static class MySqlUiSmoke
{
    public static int Run(string[] args)
    {
        var folder = Path.GetFullPath(NavigationBenchmark.Value(args, "--smoke-output") ?? Path.Combine(App.Root, "SmokeResults"));
        Directory.CreateDirectory(folder);
        var connection = Task.Run(() => LocalMySql.CreateCompanyConnectionAsync("b" + Guid.NewGuid().ToString("N"))).GetAwaiter().GetResult();
        using var store = Store.CreateMySql(connection.BuildConnectionString(), "MySQL UI", "USD", "admin", "MySqlSmoke123");
        store.Login("admin", "MySqlSmoke123");
        var coffee = store.SaveProduct(0, "قهوة", "MYSQL-1", "مشروبات", "فنجان", 750, 0, true, "stock");
        store.AdjustStock(coffee, 10, 300, "افتتاحي", true);
        store.OpenShift(0);
        store.PostDocument("sale", [new CartLine(coffee, 2)], [new Payment("cash", 15)]);
        store.PostDocument("purchase", [new CartLine(coffee, 5, 300)], [], store.SaveContact(0, "مورد", "supplier", "", 0));
        var window = Smoke.Main(store);
        var failures = new List<string>();
        try
        {
            foreach (var (id, open) in NavigationBenchmark.Sections(window))
                try { open(); Smoke.Pump(window); }
                catch (Exception error) { failures.Add(id + ": " + error); }
        }
        finally { window.FinishSmoke(); }
        File.WriteAllLines(Path.Combine(folder, "mysql-ui-results.txt"), failures.Count == 0 ? ["passed"] : failures);
        return failures.Count == 0 ? 0 : 1;
    }
}
