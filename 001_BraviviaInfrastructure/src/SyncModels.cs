using System;
using Bravivia.Core;

namespace Bravivia.Infrastructure;

/// <summary>
/// Online defaults to false and PendingDownloads to null, so callers omitting them report offline
/// with no download count.
/// </summary>
public sealed record SynchronizationHealth(string State, int Pending, int Conflicts, long Cursor, DateTimeOffset? LastSuccess, string? Error, bool Online = false, long? PendingDownloads = null)
{
    /// <summary>The queue in one line, shown beside the state.</summary>
    public string Message => $"{Pending} pending · {Conflicts} conflicts";
}
public sealed record SyncUploadReceipt(string OperationId, long Cursor, bool Replayed, string Status, string? Error = null);
/// <summary>
/// PendingDownloads stays null when the server response carries no download count.
/// </summary>
public sealed record SyncUploadResponse(SyncUploadReceipt[] Results, long? PendingDownloads = null);

/// <summary>One upload: the replica's pending commands in their local order.</summary>
public sealed record SyncUploadRequest(SyncCommandEnvelope[] Commands);
