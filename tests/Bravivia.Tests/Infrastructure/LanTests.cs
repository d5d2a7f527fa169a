/*
 * Runs a paid company across a LAN: the fixture enrols one computer through the cloud service in
 * hybrid mode, shares its database at the test LAN address, then connects a terminal to it. The
 * tests use that terminal. They check that it reaches the main computer over TLS with a pinned
 * certificate and that its grant renews. They check that grants bound to another database, expired
 * or edited are refused, and that a refused sign-in blocks a later offline one. The fixture's
 * steps must run in this order, since the terminal can connect only once the main computer shares
 * its database.
 */
using Bravivia.Infrastructure;
using MySqlConnector;

namespace Bravivia.Tests.Infrastructure;

/// <summary>
/// A paid company's main computer sharing its database on the LAN address of the network
/// namespace tests/run.sh makes, and a terminal of the same company connected to it.
/// </summary>
public sealed class LanCompany : IAsyncLifetime
{
    /// <summary>
    /// This is read on every access, so without the variable each LAN test fails at once with this
    /// message.
    /// </summary>
    public static string Address => Environment.GetEnvironmentVariable("BRAVIVIA_TEST_LAN_ADDRESS")
        ?? throw new InvalidOperationException("Run the LAN tests with tests/run.sh, inside the network namespace it makes.");
    public DatabaseProfile Terminal { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var code = await TestService.Register(paid: true);
        // Deleting the installation file makes the main computer enrol as a different installation
        // from any earlier enrolment.
        TestService.NewInstallation();
        var main = await CloudEnrollment.EnrollAsync("https://cloud.example", code, "owner", TestCompany.Password, DatabaseMode.Hybrid);
        await LanEnrollment.EnableMasterAsync(main, Address, "owner", TestCompany.Password);
        Terminal = await LanEnrollment.ConnectAsync(code, Address, "owner", TestCompany.Password);
    }

    public Task DisposeAsync() => Task.CompletedTask;
}

[Collection("Local server"), Trait("Category", "Lan")]
public class LanTests(LanCompany company) : IClassFixture<LanCompany>
{
    [Fact]
    public async Task TerminalOpensTheMainComputerOverTlsAndRenewsItsGrant()
    {
        var terminal = company.Terminal;
        Assert.Equal((DatabaseMode.Lan, true, LanCompany.Address), (terminal.Mode, terminal.Connection!.RequireTls, terminal.Connection.Host));
        using var store = await DatabaseProfiles.OpenAsync(terminal);
        CloudOfflineAuthority.Attach(store, terminal);
        // LoginAsync returns a new profile, and the variable is reassigned so the renewal and
        // checks below use the signed-in one.
        terminal = await LanEnrollment.LoginAsync(terminal, store, "owner", TestCompany.Password, false);
        CommercialWorkspace.Require(store, terminal);

        var renewed = await LanEnrollment.RenewAsync(terminal, store);

        // Renewal must give a different grant payload, and the renewed profile must still pass the
        // workspace check.
        Assert.NotEqual(terminal.LanAuthority!.Grant.Payload, renewed.LanAuthority!.Grant.Payload);
        CommercialWorkspace.Require(store, renewed);
        // The main computer's certificate is its own: a wrong pin, or no pin and no CA file (the
        // system's roots), refuses it.
        foreach (var pin in new[] { new string('0', 64), null })
            Assert.IsType<System.Security.Authentication.AuthenticationException>(Assert.Throws<MySqlException>(() => Store.OpenMySql(terminal.Connection! with { ServerCertificateSha256 = pin })).InnerException);
    }

    [Fact]
    public void GrantForAnotherDatabaseOrExpiredIsRefused()
    {
        var authority = company.Terminal.LanAuthority!;
        // The grant is verified against the trusted key at the current time and its fields are
        // returned. Each refusal below changes one thing from this valid case.
        var grant = LanAuthority.Verify(authority.Grant, [authority.TrustedKey], DateTimeOffset.UtcNow);
        // This keeps the same tenant, host and certificate, but uses a freshly made database id.
        Assert.Throws<BusinessException>(() => LanAuthority.RequireBinding(grant, grant.TenantId, Guid.NewGuid().ToString("N"), grant.HostDeviceId, grant.CertificateSha256));
        // One minute past the grant's expiry.
        Assert.Throws<BusinessException>(() => LanAuthority.Verify(authority.Grant, [authority.TrustedKey], grant.ExpiresAt.AddMinutes(1)));
        // The payload text itself is edited to name another database, with the grant otherwise
        // unchanged.
        Assert.Throws<BusinessException>(() => LanAuthority.Verify(authority.Grant with { Payload = authority.Grant.Payload.Replace(grant.DatabaseId, Guid.NewGuid().ToString("N")) }, [authority.TrustedKey], DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task RefusedSignInLeavesADenialThatBlocksOfflineUse()
    {
        using var store = await DatabaseProfiles.OpenAsync(company.Terminal);
        var refused = await Assert.ThrowsAsync<BusinessException>(() => LanEnrollment.LoginAsync(company.Terminal, store, "owner", "wrong-password", false));
        // A wrong password surfaces as the service's 401, carried in the exception's Data.
        Assert.Equal(401, refused.Data["CloudStatusCode"]);

        var service = Environment.GetEnvironmentVariable("BRAVIVIA_SERVICE_URL");
        // Port 1 on loopback leaves the service unreachable, so even the right password is refused
        // as denied after the earlier refusal. The variable is process-wide, hence the restore in
        // finally.
        Environment.SetEnvironmentVariable("BRAVIVIA_SERVICE_URL", "http://127.0.0.1:1/");
        try { Assert.Contains("denied", (await Assert.ThrowsAsync<BusinessException>(() => LanEnrollment.LoginAsync(company.Terminal, store, "owner", TestCompany.Password, false))).Message); }
        finally { Environment.SetEnvironmentVariable("BRAVIVIA_SERVICE_URL", service); }
        // Neither failed sign-in leaves a user on the store.
        Assert.Null(store.User);
    }
}
