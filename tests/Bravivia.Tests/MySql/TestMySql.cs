/*
 * Makes a new empty database on the test MariaDB server for each call and, through Create, a
 * company in it signed in as admin.
 */
using MySqlConnector;

namespace Bravivia.Tests.MySql;

/// <summary>Empty databases on the MariaDB server that tests/run.sh starts.</summary>
static class TestMySql
{
    public static string Server => Environment.GetEnvironmentVariable("BRAVIVIA_TEST_MYSQL")
        ?? throw new InvalidOperationException("BRAVIVIA_TEST_MYSQL is not set: run the tests with tests/run.sh, which starts MariaDB.");

    public static string NewDatabase()
    {
        // The t prefix and 32 hex digits make a name unique per call, and backticks quote it in
        // CREATE DATABASE.
        var name = "t" + Guid.NewGuid().ToString("N");
        using var connection = new MySqlConnection(Server);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "CREATE DATABASE `" + name + "`";
        command.ExecuteNonQuery();
        // Returns the server's connection string with the new database selected.
        return new MySqlConnectionStringBuilder(Server) { Database = name }.ConnectionString;
    }

    public static Store Create()
    {
        var database = NewDatabase();
        // The creating store is disposed, then the company is reopened from the connection string
        // and signed in.
        Store.CreateMySql(database, "Test Co", "USD", "admin", TestCompany.Password).Dispose();
        var store = Store.OpenMySql(database);
        store.Login("admin", TestCompany.Password);
        return store;
    }
}
