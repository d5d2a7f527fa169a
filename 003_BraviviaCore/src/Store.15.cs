using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MySqlConnector;

namespace Bravivia.Core;

public sealed partial class Store : IDisposable
{
}

/// <summary>
/// Carries a command's serialized result, version, and whether it was replayed.
/// </summary>
internal sealed record ApplicationCommandReceipt(string ResultJson, long Version, bool Replayed);
