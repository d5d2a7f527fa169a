using Bravivia.Application;
using Bravivia.Core;
using MySqlConnector;

namespace Bravivia.Infrastructure;

/// <summary>The company profiles kept on this computer, and the servers they name.</summary>
public static class DatabaseProfiles
{
    /// <summary>The program's own folder in the user's account.</summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Bravivia");
    public static string ProfilesFolder => Path.Combine(Root, "Profiles");
    public static string FileName(DatabaseProfile profile) => Path.Combine(ProfilesFolder, profile.ProfileId + ".bravivia");

    public static IReadOnlyList<(string Path, DatabaseProfile Profile)> List() => Directory.Exists(ProfilesFolder)
        ? Directory.GetFiles(ProfilesFolder, "*.bravivia").Order(StringComparer.Ordinal).Select(path => (path, Load(path))).ToList()
        : [];

    public static DatabaseProfile Load(string path) => ProtectedConfiguration.Read<DatabaseProfile>(path);
    public static void Save(DatabaseProfile profile) => ProtectedConfiguration.Save(FileName(profile), profile);

    /// <summary>
    /// Opens the profile's database. A company on this computer's server starts that server first
    /// and connects to the port it runs on; a synced company replays application requests through
    /// BusinessCommands, and a terminal's writes carry their typed requests.
    /// </summary>
    public static async Task<Store> OpenAsync(DatabaseProfile profile, CancellationToken token = default)
    {
        var connection = profile.Connection ?? throw new BusinessException("Sign in before opening this company.");
        if (profile.Mode is DatabaseMode.Local or DatabaseMode.Hybrid) connection = connection with { Port = (await LocalMySql.EnsureStartedAsync()).Port };
        var store = await Task.Run(() => Store.OpenMySql(connection), token);
        if (profile.Mode == DatabaseMode.Hybrid) BusinessCommands.PrepareSyncReplay(store);
        else if (profile.Mode == DatabaseMode.Lan) BusinessCommands.EnableLanReceipts(store);
        return store;
    }

    /// <summary>The online service's address: https, or plain http on this computer only.</summary>
    public static Uri ValidateApiUrl(string url)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || !(uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback) || uri.UserInfo.Length > 0)
            throw new BusinessException("Enter the HTTPS address of the online service.");
        return CloudEnrollment.Endpoint(uri.AbsoluteUri);
    }

    /// <summary>Connects with the given account and returns the server's version.</summary>
    public static async Task<string> TestConnectionAsync(MySqlConnectionOptions options)
    {
        await using var connection = new MySqlConnection((options with { Database = "" }).BuildConnectionString());
        await connection.OpenAsync();
        return connection.ServerVersion;
    }

    /// <summary>Creates the options' database on the server when it does not exist yet.</summary>
    public static async Task CreateDatabaseAsync(MySqlConnectionOptions options)
    {
        LocalMySql.RequireDatabaseName(options.Database);
        await using var connection = new MySqlConnection((options with { Database = "" }).BuildConnectionString());
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "CREATE DATABASE IF NOT EXISTS `" + options.Database + "` CHARACTER SET utf8mb4 COLLATE utf8mb4_bin";
        await command.ExecuteNonQueryAsync();
    }
}
