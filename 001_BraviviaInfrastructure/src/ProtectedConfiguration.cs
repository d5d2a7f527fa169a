using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace Bravivia.Infrastructure;

/// <summary>
/// JSON files with secrets. On Windows the content is encrypted with DPAPI for the current user;
/// where the system has no DPAPI, the owner-only folder and file are the protection.
/// </summary>
public static class ProtectedConfiguration
{
    static readonly byte[] Entropy = "Bravivia.ProtectedConfiguration"u8.ToArray();
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Creates the folder and gives the current user alone access to it.</summary>
    public static void RestrictDirectory(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        var folder = Directory.CreateDirectory(path);
        if (OperatingSystem.IsWindows())
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            folder.SetAccessControl(security);
        }
        else File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public static T Read<T>(string path)
    {
        var data = File.ReadAllBytes(path);
        if (OperatingSystem.IsWindows()) data = ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<T>(data, Json) ?? throw new JsonException("Empty protected file: " + path);
    }

    /// <summary>Written to a temporary file first, so a failed write never leaves half a file.</summary>
    public static void Save<T>(string path, T value)
    {
        RestrictDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        var data = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        if (OperatingSystem.IsWindows()) data = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { file.Write(data); file.Flush(true); }
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temp, path, true);
    }
}
