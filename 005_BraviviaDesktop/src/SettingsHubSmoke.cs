using System.Windows.Automation;
using Bravivia.Core;

namespace Bravivia.Desktop;

/// <summary>The settings hub: each role's tiles open their sections and come back; a cashier reaches only the personal ones.</summary>
internal static class SettingsHubSmoke
{
    internal static void Run(Action<string, Action> check, string folder)
    {
        using var store = Smoke.Company(folder, "settings-hub");
        // The cashier gets the admin's password and a username equal to its role, so the loop can
        // sign in each role as Login(role, one password).
        store.SaveUser(0, "cashier", "Cashier", "SmokeOnly123", "cashier", true);
        // Tiles must appear in exactly this order. Any extra, missing or reordered tile fails the
        // check.
        foreach (var (role, sections) in new[] { ("admin", new[] { "account", "appearance", "pos", "company", "currencies", "users", "printing", "data", "backup", "help" }), ("cashier", new[] { "account", "appearance", "pos", "help" }) })
            check($"Settings hub tiles for {role} open their sections and return", () =>
            {
                // The session is switched before the window is built, so the window shows that
                // role's tiles.
                store.Login(role, "SmokeOnly123");
                var window = Smoke.Main(store);
                // The finally block signs admin back in, so each role's check starts from the
                // admin session even after a failure.
                try
                {
                    window.Settings(); Smoke.Pump(window);
                    // Each id is cut after the first "SettingsTile_".Length characters. An id
                    // shorter than that throws here.
                    var tiles = Smoke.Require<WrapPanel>(window, "SettingsTiles").Children.OfType<Button>().Select(b => AutomationProperties.GetAutomationId(b)["SettingsTile_".Length..]).ToArray();
                    if (!tiles.SequenceEqual(sections)) throw new Exception("Tiles differ: " + string.Join(",", tiles));
                    // Each section opens as its tile does; currencies is a dialog with no page.
                    foreach (var section in sections.Where(s => s != "currencies"))
                    {
                        window.OpenSettingsSection(section); Smoke.Pump(window);
                        Smoke.Require<StackPanel>(window, "SettingsSection_" + section);
                        Smoke.ProductClick(Smoke.Require<Button>(window, "SettingsBack")); Smoke.Pump(window);
                        Smoke.Require<StackPanel>(window, "SettingsHub");
                    }
                    // The plain Exception escapes the BusinessException catch. The check passes
                    // only if the cashier is refused.
                    if (role == "cashier")
                        try { window.OpenSettingsSection("company"); throw new Exception("Cashier opened company settings"); } catch (BusinessException) { }
                }
                finally { window.FinishSmoke(); store.Login("admin", "SmokeOnly123"); }
            });
    }
}
