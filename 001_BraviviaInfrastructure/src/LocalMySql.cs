using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Bravivia.Core;
using MySqlConnector;

namespace Bravivia.Infrastructure;

/// <summary>
/// The database server on this computer. It runs the server program (ServerExecutable) with a data
/// folder under DatabaseProfiles.Root, on loopback and the configured port; once the main computer
/// shares its company, also on its LAN address with TLS. Each company gets a database and an
/// account of its own.
/// </summary>
public static class LocalMySql
{
    /// <summary>
    /// Only the port is handed out; the root password never leaves this class.
    /// </summary>
    public sealed record Runtime(uint Port);
    /// <summary>
    /// Kept in server.protected. An empty RootPassword means EnsureStartedAsync has not saved one
    /// yet. A null LanAddress means loopback only. A null CertificateSha256 means no certificate
    /// has been made for terminals to pin.
    /// </summary>
    sealed record ServerSettings(uint Port, string RootPassword, string? LanAddress = null, string? CertificateSha256 = null);

    /// <summary>
    /// Serializes start, stop, port and LAN changes, so two callers cannot both find the server
    /// silent and start two servers on one data folder. SemaphoreSlim is not reentrant, so nothing
    /// may wait on it while already holding it.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1, 1);
    static string Folder => Path.Combine(DatabaseProfiles.Root, "MySql");
    static string DataFolder => Path.Combine(Folder, "data");
    static string SettingsPath => Path.Combine(Folder, "server.protected");
    static string CertificatePath => Path.Combine(Folder, "tls", "server.pem");
    static string KeyPath => Path.Combine(Folder, "tls", "server.key");

    /// <summary>
    /// The server program: the setting BRAVIVIA_MYSQL_SERVER when given; on Windows the server
    /// shipped beside the program; elsewhere the MariaDB or MySQL server the system installed.
    /// </summary>
    public static string ServerExecutable => Environment.GetEnvironmentVariable("BRAVIVIA_MYSQL_SERVER") is { Length: > 0 } configured ? configured
        : OperatingSystem.IsWindows() ? Path.Combine(AppContext.BaseDirectory, "mysql", "bin", "mysqld.exe")
        : new[] { "/usr/sbin/mariadbd", "/usr/sbin/mysqld", "/usr/bin/mariadbd", "/usr/bin/mysqld" }.FirstOrDefault(File.Exists) ?? "mariadbd";

    public static uint ConfiguredPort => Settings().Port;

    /// <summary>
    /// Without a settings file the defaults are port 3307 and an empty root password; nothing is
    /// written until a caller saves.
    /// </summary>
    static ServerSettings Settings() => File.Exists(SettingsPath) ? ProtectedConfiguration.Read<ServerSettings>(SettingsPath) : new(3307, "");

    public static async Task ConfigurePortAsync(uint port)
    {
        // Ports below 1024 are refused along with anything above the TCP range.
        if (port is < 1024 or > 65535) throw new BusinessException("Enter a port between 1024 and 65535.");
        await Gate.WaitAsync();
        try
        {
            var settings = Settings();
            // The file-exists test makes a first call with the default port still write the
            // settings file.
            if (settings.Port == port && File.Exists(SettingsPath)) return;
            // The server is only stopped here, not restarted; the new port takes effect at the
            // next EnsureStartedAsync. With no saved root password, nothing is stopped.
            if (settings.RootPassword.Length > 0 && await RespondsAsync(settings)) await ShutdownAsync(settings, CancellationToken.None);
            ProtectedConfiguration.Save(SettingsPath, settings with { Port = port });
        }
        finally { Gate.Release(); }
    }

    /// <summary>Initializes the data folder on first use and starts the server unless it answers.</summary>
    public static async Task<Runtime> EnsureStartedAsync()
    {
        await Gate.WaitAsync();
        try
        {
            var settings = Settings();
            // The password is generated and saved before the data folder exists, so a first start
            // that fails halfway keeps the same password on the next attempt.
            if (settings.RootPassword.Length == 0) settings = settings with { RootPassword = Secret() };
            ProtectedConfiguration.Save(SettingsPath, settings);
            // A data folder without its mysql system schema is treated as new and initialized.
            var fresh = !Directory.Exists(Path.Combine(DataFolder, "mysql"));
            if (fresh) await InitializeAsync();
            // Start before setting the password: SetRootPasswordAsync needs a running server, and
            // StartAsync also accepts a root that still has no password.
            if (!await RespondsAsync(settings)) await StartAsync(settings);
            if (fresh) await SetRootPasswordAsync(settings);
            return new(settings.Port);
        }
        finally { Gate.Release(); }
    }

    /// <summary>A database and an account of its own for a company, on loopback.</summary>
    public static async Task<MySqlConnectionOptions> CreateCompanyConnectionAsync(string database)
    {
        // Trimmed before the check, because the name is pasted between backquotes and
        // RequireDatabaseName is what keeps it to letters, digits and underscores.
        database = database.Trim();
        RequireDatabaseName(database);
        var runtime = await EnsureStartedAsync();
        // The account name is c_ plus the database name, cut to 32 characters. Every call makes a
        // new password.
        var user = Account("c_", database); var password = Secret();
        await RootAsync(Settings(), async connection =>
        {
            await ExecuteAsync(connection, "CREATE DATABASE IF NOT EXISTS `" + database + "` CHARACTER SET utf8mb4 COLLATE utf8mb4_bin");
            // IF NOT EXISTS leaves an existing account's old password in place. The ALTER below
            // sets the new one, so the returned password always works and earlier ones stop
            // working.
            await ExecuteAsync(connection, "CREATE USER IF NOT EXISTS @user@'127.0.0.1' IDENTIFIED BY @password", ("@user", user), ("@password", password));
            await ExecuteAsync(connection, "ALTER USER @user@'127.0.0.1' IDENTIFIED BY @password", ("@user", user), ("@password", password));
            await ExecuteAsync(connection, "GRANT ALL PRIVILEGES ON `" + database + "`.* TO @user@'127.0.0.1'", ("@user", user));
        });
        return new("127.0.0.1", runtime.Port, database, user, password, false);
    }

    /// <summary>
    /// Makes the server listen on this computer's LAN address as well, with TLS required and a
    /// certificate of its own whose SHA-256 terminals pin.
    /// </summary>
    public static async Task ConfigureLanAsync(string address, CancellationToken token)
    {
        if (!LocalAddresses().Contains(address)) throw new BusinessException("Choose a local-network IP address belonging to this computer.");
        // Called before taking Gate because EnsureStartedAsync takes Gate itself; the reverse
        // order would wait on itself forever.
        await EnsureStartedAsync();
        await Gate.WaitAsync(token);
        try
        {
            var settings = Settings();
            // An existing certificate is kept so terminals that pinned its hash keep connecting. A
            // new one, made when the file or the hash is missing, changes the pin.
            if (!File.Exists(CertificatePath) || settings.CertificateSha256 is null)
            {
                ProtectedConfiguration.RestrictDirectory(Path.GetDirectoryName(CertificatePath));
                using var key = RSA.Create(2048);
                var request = new CertificateRequest("CN=Bravivia main computer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Valid from a day back, so a terminal whose clock runs slightly behind still
                // accepts it; valid for ten years after that.
                using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
                File.WriteAllText(KeyPath, key.ExportPkcs8PrivateKeyPem());
                File.WriteAllText(CertificatePath, certificate.ExportCertificatePem());
                // On Unix the private key becomes owner-only. On Windows only the directory
                // restriction above applies.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(KeyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                // The hash is taken over the DER bytes, the same bytes Store.Connect hashes from
                // GetRawCertData when it compares the pin.
                settings = settings with { CertificateSha256 = Convert.ToHexString(SHA256.HashData(certificate.RawData)) };
            }
            // A restart is needed because the bind address and TLS options are command-line
            // arguments of the server.
            if (await RespondsAsync(settings)) await ShutdownAsync(settings, token);
            settings = settings with { LanAddress = address };
            ProtectedConfiguration.Save(SettingsPath, settings);
            await StartAsync(settings);
        }
        finally { Gate.Release(); }
    }

    /// <summary>An account for the terminals, TLS only, limited to the company's rows.</summary>
    public static async Task<MySqlConnectionOptions> CreateLanConnectionAsync(DatabaseProfile profile, string address, CancellationToken token)
    {
        var settings = Settings();
        // Accounts are only handed out for the address the server was started on, and only once a
        // certificate pin exists.
        if (settings.LanAddress != address || settings.CertificateSha256 is null) throw new BusinessException("Enable this main computer's LAN address first.");
        var database = profile.Connection?.Database ?? throw new BusinessException("Only this computer's registered hybrid company can be shared.");
        var user = Account("t_", database); var password = Secret();
        await RootAsync(settings, async connection =>
        {
            // The '%' host lets terminals connect from any address. The server also requires
            // secure transport on the LAN, and REQUIRE SSL refuses a plain connection for this
            // account as well.
            await ExecuteAsync(connection, "CREATE USER IF NOT EXISTS @user@'%' IDENTIFIED BY @password REQUIRE SSL", ("@user", user), ("@password", password));
            await ExecuteAsync(connection, "ALTER USER @user@'%' IDENTIFIED BY @password REQUIRE SSL", ("@user", user), ("@password", password));
            // Row access only: terminals cannot create, alter or drop tables.
            await ExecuteAsync(connection, "GRANT SELECT,INSERT,UPDATE,DELETE ON `" + database + "`.* TO @user@'%'", ("@user", user));
        });
        return new(address, settings.Port, database, user, password, true, 10, null, settings.CertificateSha256);
    }

    /// <summary>This computer's private IPv4 addresses on interfaces that are up.</summary>
    public static IReadOnlyList<string> LocalAddresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Select(a => a.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork)
        .Select(a => a.ToString()).Where(LanOfflineAuthority.IsPrivateAddress).Distinct().ToList();

    /// <summary>Stops the server for an update; nothing happens when it is not running.</summary>
    public static async Task StopForMaintenanceAsync(CancellationToken token)
    {
        await Gate.WaitAsync(token);
        try
        {
            var settings = Settings();
            if (settings.RootPassword.Length > 0 && await RespondsAsync(settings)) await ShutdownAsync(settings, token);
        }
        finally { Gate.Release(); }
    }

    internal static void RequireDatabaseName(string database)
    {
        // This pattern is the only thing between a name and the backquoted SQL it is pasted into.
        // For example, shop_2 passes, while my-shop and a 65-character name fail.
        if (!Regex.IsMatch(database, "^[A-Za-z0-9_]{1,64}$")) throw new BusinessException("Database names use 1–64 English letters, digits or underscores.");
    }

    /// <summary>
    /// Cut to 32 characters. A 40-character database name gives "t_" followed by its first 30
    /// characters.
    /// </summary>
    static string Account(string prefix, string database) => (prefix + database)[..Math.Min(32, prefix.Length + database.Length)];
    /// <summary>
    /// 18 random bytes give a 36-character hex password.
    /// </summary>
    static string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(18));

    static async Task InitializeAsync()
    {
        Directory.CreateDirectory(Folder);
        var server = ServerExecutable;
        // Looks for the MariaDB installer beside the server, then in /usr/bin. If there is none,
        // the server itself initializes with --initialize-insecure, which also leaves root without
        // a password.
        var installer = new[] { "mariadb-install-db", "mariadb-install-db.exe", "mysql_install_db", "mysql_install_db.exe" }
            .Select(name => Path.Combine(Path.GetDirectoryName(server) ?? "", name)).Concat(["/usr/bin/mariadb-install-db", "/usr/bin/mysql_install_db"]).FirstOrDefault(File.Exists);
        // normal root authentication makes root a password account rather than one tied to the
        // operating-system user, so password logins over TCP work.
        var arguments = installer is not null
            ? new List<string> { "--no-defaults", "--datadir=" + DataFolder, "--auth-root-authentication-method=normal", "--skip-test-db" }
            : ["--no-defaults", "--initialize-insecure", "--datadir=" + DataFolder];
        // On Unix the server runs as the current account, which owns the data folder.
        if (!OperatingSystem.IsWindows()) arguments.Add("--user=" + Environment.UserName);
        using var process = Process.Start(Start(installer ?? server, arguments)) ?? throw new BusinessException("The local database server could not be prepared.");
        await process.WaitForExitAsync();
        if (process.ExitCode != 0) throw new BusinessException("The local database server could not be prepared: " + await process.StandardError.ReadToEndAsync());
    }

    static async Task StartAsync(ServerSettings settings)
    {
        // --no-defaults keeps system option files out, so only these arguments apply.
        // --skip-name-resolve matches accounts by address alone, which is why SetRootPasswordAsync
        // deals with host-name accounts.
        var arguments = new List<string> { "--no-defaults", "--datadir=" + DataFolder, "--port=" + settings.Port,
            "--bind-address=" + (settings.LanAddress is null ? "127.0.0.1" : "127.0.0.1," + settings.LanAddress), "--skip-name-resolve",
            "--log-error=" + Path.Combine(Folder, "server.log"), "--pid-file=" + Path.Combine(Folder, "server.pid") };
        // The socket lives in this folder so it cannot collide with a system-wide server's socket.
        if (!OperatingSystem.IsWindows()) arguments.AddRange(["--socket=" + Path.Combine(Folder, "server.sock"), "--user=" + Environment.UserName]);
        if (settings.LanAddress is not null) arguments.AddRange(["--ssl-cert=" + CertificatePath, "--ssl-key=" + KeyPath, "--require-secure-transport=ON"]);
        // Output is not redirected, because unread pipes would fill and stall the server; it
        // writes to server.log instead.
        var info = Start(ServerExecutable, arguments); info.RedirectStandardError = info.RedirectStandardOutput = false;
        using var process = Process.Start(info) ?? throw new BusinessException("The local database server did not start.");
        // 120 attempts, 500 ms apart, allow about 60 seconds for the server to start.
        for (var attempt = 0; attempt < 120; attempt++)
        {
            // A fresh data folder's root still has no password at this point, so an answer to the
            // empty password also counts as started.
            if (await RespondsAsync(settings) || settings.RootPassword.Length > 0 && await RespondsAsync(settings with { RootPassword = "" })) return;
            // Once the server process has exited, waiting longer cannot help.
            if (process.HasExited) break;
            await Task.Delay(500);
        }
        throw new BusinessException("The local database server did not start. See " + Path.Combine(Folder, "server.log"));
    }

    static ProcessStartInfo Start(string program, IEnumerable<string> arguments)
    {
        var info = new ProcessStartInfo(program) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        return info;
    }

    /// <summary>A new data folder's administrator has no password until this sets one.</summary>
    static async Task SetRootPasswordAsync(ServerSettings settings)
    {
        // If root already answers to the saved password, for example because an earlier attempt
        // set it, there is nothing to do.
        if (await RespondsAsync(settings)) return;
        await using var connection = new MySqlConnection(RootConnectionString(settings with { RootPassword = "" }));
        await connection.OpenAsync();
        var hosts = new List<string>();
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT host FROM mysql.user WHERE user='root'";
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync()) hosts.Add(reader.GetString(0));
        }
        // With name resolution off only the address accounts can connect; a host-name account
        // that cannot be altered is dropped instead.
        foreach (var host in hosts)
        {
            try { await ExecuteAsync(connection, "ALTER USER @user@@host IDENTIFIED BY @password", ("@user", "root"), ("@host", host), ("@password", settings.RootPassword)); }
            catch (MySqlException) when (host is not ("127.0.0.1" or "::1" or "localhost")) { await ExecuteAsync(connection, "DROP USER IF EXISTS @user@@host", ("@user", "root"), ("@host", host)); }
        }
    }

    static async Task ShutdownAsync(ServerSettings settings, CancellationToken token)
    {
        // Over TLS the server may drop the connection while it answers; whether it stopped is
        // what counts, and that is checked below.
        try { await RootAsync(settings, connection => ExecuteAsync(connection, "SHUTDOWN")); }
        catch (MySqlException) { }
        // The server gets 90 seconds to stop answering before this gives up.
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (await RespondsAsync(settings))
        {
            if (DateTime.UtcNow > deadline) throw new BusinessException("The local database server did not stop.");
            await Task.Delay(250, token);
        }
        var pid = Path.Combine(Folder, "server.pid");
        while (File.Exists(pid) && int.TryParse((await File.ReadAllTextAsync(pid, token)).Trim(), out var id) && Running(id)) await Task.Delay(250, token);
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id.
    /// </summary>
    static bool Running(int id) { try { using var process = Process.GetProcessById(id); return !process.HasExited; } catch (ArgumentException) { return false; } }

    static string RootConnectionString(ServerSettings settings) => new MySqlConnectionStringBuilder
    { Server = "127.0.0.1", Port = settings.Port, UserID = "root", Password = settings.RootPassword, ConnectionTimeout = 3, Pooling = false, AllowUserVariables = true }.ConnectionString;

    static async Task<bool> RespondsAsync(ServerSettings settings)
    {
        // Any MySqlException counts as no answer, including a refused password. An answer
        // therefore means an answer to this password.
        try { await using var connection = new MySqlConnection(RootConnectionString(settings)); await connection.OpenAsync(); return true; }
        catch (MySqlException) { return false; }
    }

    static async Task RootAsync(ServerSettings settings, Func<MySqlConnection, Task> action)
    {
        await using var connection = new MySqlConnection(RootConnectionString(settings));
        await connection.OpenAsync();
        await action(connection);
    }

    static async Task ExecuteAsync(MySqlConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        await command.ExecuteNonQueryAsync();
    }
}
