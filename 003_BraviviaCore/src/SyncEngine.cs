/*
 * Immutable records that report an applied sync operation, the queue's pending and conflict counts
 * and cursor, conflicting operations, and a reviewable list of queued operations.
 */
using System.Collections.Generic;

namespace Bravivia.Core;

public sealed record SyncApplyResult(string OperationId, long Cursor, bool Replayed);

public sealed record SyncStatus(int Pending, int Conflicts, long Cursor, bool Bound, bool RequiresIdentityRefresh);

public sealed record SyncConflict(string OperationId, string Method, string Reason, string CreatedAt);

public sealed record SyncReviewEntry(string OperationId, long ActorUserId, string Method, string State, string? Reason, string CreatedAt, string ArgumentsJson);
/// <summary>
/// Bundles the review entries with a queue hash string.
/// </summary>
public sealed record SyncReview(IReadOnlyList<SyncReviewEntry> Operations, string QueueHash);
