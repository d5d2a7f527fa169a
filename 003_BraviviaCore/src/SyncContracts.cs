/*
 * Immutable records exchanged between replicas: a snapshot of user accounts at a cursor, command
 * envelopes tied to a device binding, and feed entries that pair each command with a cursor.
 */
namespace Bravivia.Core;

/// <summary>
/// OfflineUserIds defaults to null, so callers that omit it get null rather than an empty list.
/// </summary>
public sealed record SyncIdentitySnapshot(
    string TenantId,
    string DatabaseId,
    long Cursor,
    IReadOnlyList<SyncIdentity> Users,
    IReadOnlyList<long>? OfflineUserIds = null);

/// <summary>
/// A user account as it travels between replicas; the secrets are hashes only.
/// </summary>
public sealed record SyncIdentity(long Id, string Username, string Name, string PasswordHash, string? PinHash, string Role, bool Active);

public sealed record SyncBinding(
    string TenantId,
    string DeviceId,
    string LocalDatabaseId,
    int Namespace,
    DateTimeOffset OfflineUntil);

/// <summary>
/// Pairs a table name with an id; an envelope carries a list of these in Allocations.
/// </summary>
public sealed record SyncIdAllocation(string Table, long Id);

/// <summary>
/// SchemaVersion defaults to Store.DatabaseSchemaVersion when the caller omits it. System.Text.Json
/// leaves ApplicationRequest and LanAuthorization out of the output when they are null, but still
/// writes a null RecordVersions.
/// </summary>
public sealed record SyncCommandEnvelope(
    string OperationId,
    long ActorUserId,
    string Method,
    string ArgumentsJson,
    IReadOnlyList<SyncIdAllocation> Allocations,
    string AggregateKey,
    long ExpectedVersion,
    string FinancialSignature,
    string CreatedAt,
    string BusinessDate,
    SyncBinding Binding,
    int SchemaVersion = Store.DatabaseSchemaVersion,
    IReadOnlyDictionary<string, long>? RecordVersions = null,
    string ActorRole = "",
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? ApplicationRequest = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? LanAuthorization = null);

/// <summary>
/// Couples a command envelope with its cursor position in the feed.
/// </summary>
public sealed record SyncFeedEntry(long Cursor, SyncCommandEnvelope Command);
