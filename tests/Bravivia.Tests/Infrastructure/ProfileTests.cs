/*
 * Checks saved database profiles and the connection calls against MariaDB. A profile is written,
 * listed and reopened, and a server account is tested before a new database is created or refused.
 * A company on this computer's own server reopens after that server is stopped and moved to
 * another port. Options turns a test connection string into the options record a profile holds.
 */
using Bravivia.Infrastructure;
using Bravivia.Tests.MySql;
using MySqlConnector;

namespace Bravivia.Tests.Infrastructure;

public class ProfileTests
{
    static MySqlConnectionOptions Options(string connectionString)
    {
        var b = new MySqlConnectionStringBuilder(connectionString);
        return new(b.Server, b.Port, b.Database, b.UserID, b.Password, false);
    }

    [Fact]
    public async Task ProfileIsSavedListedAndOpenedAgain()
    {
        var database = TestMySql.NewDatabase();
        Store.CreateMySql(database, "Remote Co", "USD", "admin", TestCompany.Password).Dispose();
        var profile = new DatabaseProfile { Mode = DatabaseMode.DirectRemote, Company = "Remote Co", Connection = Options(database) };

        DatabaseProfiles.Save(profile);

        // The test lists every saved profile and picks this one by id, so profiles left by other
        // tests do not matter.
        var (path, listed) = DatabaseProfiles.List().Single(p => p.Profile.ProfileId == profile.ProfileId);
        Assert.Equal(DatabaseProfiles.FileName(profile), path);
        // Reading the profile back must give one equal to what was saved.
        Assert.Equal(profile, listed);
        using var store = await DatabaseProfiles.OpenAsync(DatabaseProfiles.Load(path));
        Assert.Equal("Remote Co", store.Company);
    }

    [Fact]
    public async Task RemoteServerIsTestedAndItsDatabaseCreatedOrRefused()
    {
        var server = Options(TestMySql.Server);
        // A letter prefix plus 32 hex digits gives a fresh database name each run.
        var options = server with { Database = "d" + Guid.NewGuid().ToString("N") };

        // The wizard tests the account before it creates the fresh database it names.
        Assert.Contains("MariaDB", await DatabaseProfiles.TestConnectionAsync(options));
        await DatabaseProfiles.CreateDatabaseAsync(options);
        // The company is then built in the database just created, which shows the database is
        // usable.
        Store.CreateMySql(options.BuildConnectionString(), "Created Co", "USD", "admin", TestCompany.Password).Dispose();

        await Assert.ThrowsAsync<MySqlException>(() => DatabaseProfiles.TestConnectionAsync(server with { Password = "wrong-password" }));
        // No server listens on port 1, and the two-second timeout keeps the failure quick.
        await Assert.ThrowsAsync<MySqlException>(() => DatabaseProfiles.TestConnectionAsync(server with { Port = 1, ConnectTimeout = 2 }));
        // A name with a space and a semicolon is refused as a business error, not a server error.
        await Assert.ThrowsAsync<BusinessException>(() => DatabaseProfiles.CreateDatabaseAsync(options with { Database = "bad name;" }));
    }
}

[Collection("Local server")]
public class LocalServerTests
{
    [Fact]
    public async Task LocalCompanyRunsAndReopensAfterMaintenance()
    {
        // Eight hex digits of a GUID keep each company's database name distinct.
        var connection = await LocalMySql.CreateCompanyConnectionAsync("local_" + Guid.NewGuid().ToString("N")[..8]);
        Store.CreateMySql(connection.BuildConnectionString(), "Local Co", "USD", "admin", TestCompany.Password).Dispose();
        var profile = new DatabaseProfile { Mode = DatabaseMode.Local, Company = "Local Co", Connection = connection };
        using (var store = await DatabaseProfiles.OpenAsync(profile))
        {
            store.Login("admin", TestCompany.Password);
            var tea = TestCompany.Product(store, "Tea");
            TestCompany.Buy(store, tea, 10, 100);
            TestCompany.Sell(store, tea, 4, 10m);
        }

        await LocalMySql.StopForMaintenanceAsync(default);
        // With the server stopped, the saved connection can no longer be tested.
        await Assert.ThrowsAsync<MySqlException>(() => DatabaseProfiles.TestConnectionAsync(connection with { ConnectTimeout = 2 }));
        // The saved profile keeps the old port; the company opens on the port the server now runs on.
        await LocalMySql.ConfigurePortAsync(TestService.FreePort());

        using var reopened = await DatabaseProfiles.OpenAsync(profile);
        reopened.Login("admin", TestCompany.Password);
        // Ten units bought less four sold leaves six, shown as 6_000 since quantities come back
        // times 1,000. So the data survived the stop and the port change.
        Assert.Equal(6_000L, reopened.Products().Single().Stock);
    }
}
