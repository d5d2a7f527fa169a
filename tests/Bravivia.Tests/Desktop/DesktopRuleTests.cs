/*
 * Checks three desktop rules that need no window. The first is which saved company profiles appear
 * at sign-in, including following a retired profile to its replacement. The second is what the
 * built desktop program ships beside itself. The third is how ProductClickGate drops repeated
 * product clicks.
 */
using Bravivia.Desktop;
using Bravivia.Infrastructure;

namespace Bravivia.Tests.Desktop;

/// <summary>The desktop's window-free rules, compiled in from 005's own files (the test host cannot load WPF).</summary>
public class DesktopRuleTests
{
    [Fact]
    public void LoginChoicesFollowRetiredProfilesToTheirReplacementAndKeepRecoveryApart()
    {
        var folder = Path.Combine(Path.GetTempPath(), "choices");
        (string, DatabaseProfile) File(DatabaseProfile p) => (Path.Combine(folder, p.ProfileId + ".bravivia"), p);
        var active = new DatabaseProfile { Company = "Shop", Mode = DatabaseMode.Hybrid, TenantId = Guid.NewGuid().ToString(), LocalDatabaseId = Guid.NewGuid().ToString(), ApiUrl = "https://cloud.example" };
        // A copy of the active profile under a new id that names the active one as its
        // replacement.
        var retired = active with { ProfileId = Guid.NewGuid().ToString("N"), RetiredToProfileId = active.ProfileId };
        var local = new DatabaseProfile { Company = "Old", Mode = DatabaseMode.Local };
        var profiles = new[] { File(retired), File(active), File(local) };
        // Listing only the retired path yields the active profile in its place, named with its
        // company and mode.
        var choices = LoginCompanyChoices.Build(profiles, [File(retired).Item1], true, false);
        Assert.Equal([(File(active).Item1, "Shop — Local + cloud")], choices.Select(c => (c.Path, c.Name)));
        // With the last flag set, the local profile is listed and IsRecovery marks it as a
        // recovery choice.
        Assert.Contains(LoginCompanyChoices.Build(profiles, [], true, true), c => c.Path == File(local).Item1 && LoginCompanyChoices.IsRecovery(c.Path, profiles));
        // A replacement in another mode is refused rather than followed.
        Assert.Null(LoginCompanyChoices.Resolve(File(retired).Item1, [File(retired), File(active with { Mode = DatabaseMode.Lan })]));
    }

    [Fact]
    public void BuiltProgramShipsTheGuideAndFirewallScriptItsJobsOpen()
    {
        var tests = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // Walks up from the test output folder into the desktop project's output for the same
        // configuration, read from the test folder's parent name.
        var program = Path.Combine(tests.FullName, "..", "..", "..", "..", "..", "005_BraviviaDesktop", "bin", tests.Parent!.Name, "net10.0-windows");
        Assert.Contains("dir=\"rtl\"", File.ReadAllText(Path.Combine(program, "WORKFLOW_AR.html")));
        var script = File.ReadAllText(Path.Combine(program, "Tools", "Enable-BraviviaLan.ps1"));
        // The firewall script must mention its three parameters and contain exit 42.
        Assert.All(new[] { "$DatabaseExecutable", "$Port", "$Address", "exit 42" }, part => Assert.Contains(part, script));
    }

    [Fact]
    public void ProductClicksWithinTheQuietWindowOrDuringTheActionAreIgnored()
    {
        long now = 1000; var runs = 0;
        // The gate reads time from the supplied function, so setting now moves its clock.
        var gate = new ProductClickGate(() => now);
        // A click made while the action is still running is refused.
        Assert.True(gate.TryRun(() => { runs++; Assert.False(gate.TryRun(() => runs++)); }));
        // 150 ticks after the first click is still inside the quiet window, while 200 ticks after
        // is outside. An action that throws passes its exception out.
        now = 1150; Assert.False(gate.TryRun(() => runs++));
        now = 1200; Assert.Throws<InvalidOperationException>(() => gate.TryRun(() => throw new InvalidOperationException()));
        // The throwing run did not leave the gate closed, so 200 ticks later it runs again, for
        // two runs in all.
        now = 1400; Assert.True(gate.TryRun(() => runs++));
        Assert.Equal(2, runs);
    }
}
