using Bravivia.Infrastructure;

namespace Bravivia.Tests.Infrastructure;

/// <summary>The online-service stand-in that tests/run.sh starts, and this computer's server.</summary>
static class TestService
{
    public static string Url => Environment.GetEnvironmentVariable("BRAVIVIA_SERVICE_URL")
        ?? throw new InvalidOperationException("BRAVIVIA_SERVICE_URL is not set: run the tests with tests/run.sh, which starts the stand-in.");

    /// <summary>The test's own call that marks a company paid; nothing in the program can make it.</summary>
    public static async Task MarkPaid(string code)
    {
        using var client = new HttpClient { BaseAddress = new Uri(Url) };
        using var request = new HttpRequestMessage(HttpMethod.Post, "test/companies/" + code + "/paid");
        request.Headers.Add("X-Test-Key", Environment.GetEnvironmentVariable("BRAVIVIA_TEST_SERVICE_KEY"));
        (await client.SendAsync(request)).EnsureSuccessStatusCode();
    }

    /// <summary>A registered company, paid when asked; the administrator is "owner".</summary>
    public static async Task<string> Register(bool paid)
    {
        var code = "co-" + Guid.NewGuid().ToString("N")[..10];
        var draft = CloudCommerce.PrepareRegistration("https://cloud.example", code, "Cloud Co", "USD", "owner", TestCompany.Password, "Owner Name", "owner@example.com", "");
        await CloudCommerce.RegisterAsync(draft, default);
        if (paid) await MarkPaid(code);
        return code;
    }

    public static uint FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); listener.Start();
        var port = (uint)((System.Net.IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        return port;
    }

    /// <summary>Makes the next enrolment look like another computer.</summary>
    public static void NewInstallation() => File.Delete(Path.Combine(DatabaseProfiles.Root, "installation.protected"));
}

/// <summary>
/// Tests that run this computer's database server share one server, on a free port, and stop it
/// at the end.
/// </summary>
[CollectionDefinition("Local server")]
public sealed class LocalServerCollection : ICollectionFixture<LocalServerFixture>;

public sealed class LocalServerFixture : IAsyncLifetime
{
    public Task InitializeAsync() => LocalMySql.ConfigurePortAsync(TestService.FreePort());

    public Task DisposeAsync() => LocalMySql.StopForMaintenanceAsync(default);
}
