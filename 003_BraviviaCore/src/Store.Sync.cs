/*
 * Keeps a replica's synchronization state and replays uploaded operations on the server.
 * EnsureSynchronizationSchema creates or checks six sync tables and loads the device binding from
 * sync_state. Clients queue work in sync_outbox, read it in a fixed order and acknowledge it or
 * mark it as a conflict. On the server, ApplySyncCommand checks tenant and actor,
 * ValidateSyncEnvelope checks the envelope's shape, and ApplySyncCommandCore re-invokes the named
 * public Store method by reflection, inside Atomic, under the recorded time, date and actor. The
 * shared _syncReplay* fields, the ambient clock values and User are set before that call and
 * restored in a finally block.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Bravivia.Core;

public sealed partial class Store : IDisposable
{
    /// <summary>
    /// Used by UpdateSynchronizationAuthorization to judge expiry; when no
    /// SynchronizationAuthorizationClock delegate is set, the null-conditional call falls back to
    /// the system UTC time.
    /// </summary>
    DateTimeOffset SynchronizationNow(SyncBinding binding) =>
        SynchronizationAuthorizationClock?.Invoke(binding) ?? DateTimeOffset.UtcNow;
    public string DatabaseId => Setting("database_id");
    public SyncBinding? SynchronizationBinding => _syncBinding;

    /// <summary>
    /// Idempotent once _syncSchemaReady is set, and must run before any transaction. Counting the
    /// six table names decides the path: 0 creates the whole schema, 6 accepts it, and anything in
    /// between (say 3) refuses to guess and throws.
    /// </summary>
    void EnsureSynchronizationSchema() {
        if (_syncSchemaReady) return;
        if (_tx is not null) throw new InvalidOperationException("Initialize synchronization schema outside the transaction.");
        // While this flag is set, RefreshSyncBinding does nothing, so reading the binding here
        // cannot recurse into a refresh.
        _syncInitializing = true;
        try {
            var present = ScalarLong(IsMySql
                ? "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema=DATABASE() AND table_name IN ('sync_outbox','sync_feed','sync_applied','sync_versions','sync_sequences','sync_state')"
                : "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('sync_outbox','sync_feed','sync_applied','sync_versions','sync_sequences','sync_state')");
            if (present == 0) {
                Execute(IsMySql ? SyncMySqlSchema : SyncSqliteSchema);
            } else if (present != 6) {
                throw new BusinessException("Synchronization schema is incomplete. Run the verified upgrade.");
            }
            // Gives the database a permanent identifier, a GUID in "N" form (32 hex digits, no
            // hyphens), only when none is stored yet.
            if (Setting("database_id").Length == 0) Execute("INSERT INTO settings(key,value) VALUES('database_id',$v) ON CONFLICT(key) DO UPDATE SET value=excluded.value", ("v", Guid.NewGuid().ToString("N")));
            var raw = SyncState("binding");
            if (raw.Length > 0) _syncBinding = JsonSerializer.Deserialize<SyncBinding>(raw) ?? throw new BusinessException("Invalid synchronization binding.");
            _syncSchemaReady = true;
        } finally { _syncInitializing = false; }
    }

    /// <summary>
    /// Returns "" when the key has no row, because Convert.ToString turns a null or DBNull scalar
    /// into an empty string; callers treat "" as "not set".
    /// </summary>
    string SyncState(string key) => Convert.ToString(Scalar("SELECT value FROM sync_state WHERE key=$k", ("k", key)), CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Reloads the binding from the database so changes made through another Store instance are
    /// seen. Once the replica is bound, a missing row is an error rather than a silent unbinding.
    /// </summary>
    void RefreshSyncBinding() {
        if (!_syncSchemaReady || _syncInitializing || _syncBinding is null) return;
        var raw = SyncState("binding");
        if (raw.Length == 0) throw new BusinessException("The installation's company binding is missing. Connect and verify access; saved work is preserved.");
        _syncBinding = JsonSerializer.Deserialize<SyncBinding>(raw) ?? throw new BusinessException("Invalid synchronization binding.");
    }

    long AppendSyncFeed(string operationId, string envelope) {
        // The next feed number is the current maximum plus one, so an empty feed starts at 1.
        // checked makes a long overflow throw instead of wrapping to a negative number.
        var seq = checked(ScalarLong("SELECT COALESCE(MAX(seq),0) FROM sync_feed") + 1);
        Execute("INSERT INTO sync_feed(seq,operation_id,envelope,created) VALUES($s,$id,$e,$t)",
            ("s", seq), ("id", operationId), ("e", envelope), ("t", Now));
        return seq;
    }

    void SaveSyncState(string key, string value) => Execute(
        "INSERT INTO sync_state(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=excluded.value",
        ("k", key), ("v", value));

    /// <summary>
    /// OfflineUntil is deliberately left out, so a renewal that only extends the expiry still
    /// counts as the same identity.
    /// </summary>
    static bool SameIdentity(SyncBinding a, SyncBinding b) => SameGuid(a.TenantId, b.TenantId) &&
        SameGuid(a.DeviceId, b.DeviceId) && SameGuid(a.LocalDatabaseId, b.LocalDatabaseId) && a.Namespace == b.Namespace;
    /// <summary>
    /// When both sides parse as GUIDs, formatting and case are ignored, so "N" form and hyphenated
    /// form compare equal; otherwise an exact ordinal comparison is used.
    /// </summary>
    static bool SameGuid(string a, string b) => Guid.TryParse(a, out var left) && Guid.TryParse(b, out var right)
        ? left == right : string.Equals(a, b, StringComparison.Ordinal);

    public void BindSynchronization(SyncBinding binding) {
        Need("admin");
        EnsureSynchronizationSchema();
        // Client namespaces run from 2 to 899999; namespace 1 is the one SetSyncServerContext
        // accepts for the server. The binding must name this very database and must not already be
        // expired.
        if (binding.Namespace is < 2 or > 899999 || string.IsNullOrWhiteSpace(binding.TenantId) || string.IsNullOrWhiteSpace(binding.DeviceId)
            || !SameGuid(binding.LocalDatabaseId, DatabaseId) || binding.OfflineUntil <= DateTimeOffset.UtcNow)
            throw new BusinessException("Invalid tenant/device/database synchronization binding.");
        // Rebinding is allowed only with an identical tenant, device, database and namespace, for
        // example to change the expiry.
        if (_syncBinding is not null && !SameIdentity(_syncBinding, binding))
            throw new BusinessException("This installation is already bound to another tenant or device. Use the administrator migration process.");
        Atomic(() => {
            SaveSyncState("binding", JsonSerializer.Serialize(binding));
            // On first binding the cursor starts at the current highest feed number (0 on an empty
            // feed). A rebinding keeps the stored cursor.
            if (_syncBinding is null) SaveSyncState("cursor", ScalarLong("SELECT COALESCE(MAX(seq),0) FROM sync_feed").ToString(CultureInfo.InvariantCulture));
            Audit("sync_device_bound", binding.DeviceId);
            return 0;
        });
        // The in-memory binding changes only after the Atomic block has committed, so a failed
        // save leaves the old binding in effect.
        _syncBinding = binding;
    }

    public void UpdateSynchronizationAuthorization(SyncBinding binding) {
        if (User is null) throw new BusinessException("Sign in before renewing offline access.");
        RefreshSyncBinding();
        // Any signed-in user may renew, but only for the same identity and only with an expiry
        // later than SynchronizationNow.
        if (_syncBinding is null || !SameIdentity(_syncBinding, binding) || binding.OfflineUntil <= SynchronizationNow(binding))
            throw new BusinessException("The authorization does not match the registered installation.");
        Atomic(() => { SaveSyncState("binding", JsonSerializer.Serialize(binding)); return 0; });
        _syncBinding = binding;
    }

    public void SetSyncServerContext(string tenantId, int @namespace = 1) {
        // The server context accepts only namespace 1, and a database that already holds a client
        // binding is refused.
        if (string.IsNullOrWhiteSpace(tenantId) || @namespace != 1) throw new BusinessException("Invalid server synchronization context.");
        EnsureSynchronizationSchema(); if (_syncBinding is not null) throw new BusinessException("A bound client database cannot act as the cloud server.");
        _syncServerTenant = tenantId; _syncServerNamespace = @namespace;
    }

    public SyncStatus SynchronizationStatus() {
        Need();
        // Both counts are cast to int under checked, so a count beyond int range throws. An
        // unparsable or missing cursor is reported as 0.
        return new SyncStatus(
            checked((int)ScalarLong("SELECT COUNT(*) FROM sync_outbox WHERE state='pending'")),
            checked((int)ScalarLong("SELECT COUNT(*) FROM sync_outbox WHERE state='conflict'")),
            long.TryParse(SyncState("cursor"), out var cursor) ? cursor : 0, _syncBinding is not null,
            SyncState("identity_refresh") == "1");
    }

    /// <summary>
    /// Returns only the current user's pending rows. The order is the outbox sequence value (0 when
    /// the row has no sync_sequences entry), then creation time, then operation id.
    /// </summary>
    public IReadOnlyList<SyncCommandEnvelope> PendingSyncCommands(int limit = 100) {
        var user = Need();
        if (limit is < 1 or > 500) throw new BusinessException("Invalid synchronization batch size.");
        return Table("SELECT o.envelope FROM sync_outbox o LEFT JOIN sync_sequences s ON s.sequence_key='outbox:'||o.operation_id WHERE o.state='pending' AND o.actor_user_id=$u ORDER BY COALESCE(s.value,0),o.created,o.operation_id LIMIT $limit", ("u", user.Id), ("limit", limit)).Rows
            .Cast<DataRow>().Select(r => JsonSerializer.Deserialize<SyncCommandEnvelope>((string)r[0])!).ToList();
    }

    /// <summary>
    /// Gives the actor of the first pending operation in global order, or null when nothing is
    /// pending. Any conflicted row blocks this.
    /// </summary>
    internal long? NextSynchronizationActor() {
        Need(); RequireUnconflictedOutbox();
        var actor = Scalar("SELECT o.actor_user_id FROM sync_outbox o LEFT JOIN sync_sequences s ON s.sequence_key='outbox:'||o.operation_id WHERE o.state='pending' ORDER BY COALESCE(s.value,0),o.created,o.operation_id LIMIT 1");
        return actor is null or DBNull ? null : Convert.ToInt64(actor, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Walks the global order and stops at the first row owned by someone else, so only a leading
    /// run for the current user is returned. With actors A, A, B, A, user A gets two commands; if B
    /// is first, A gets none.
    /// </summary>
    internal IReadOnlyList<SyncCommandEnvelope> PendingSyncCommandsInOrder(int limit = 100) {
        var user = Need(); RequireUnconflictedOutbox();
        if (limit is < 1 or > 500) throw new BusinessException("Invalid synchronization batch size.");
        var result = new List<SyncCommandEnvelope>();
        foreach (DataRow r in Table("SELECT o.actor_user_id,o.envelope FROM sync_outbox o LEFT JOIN sync_sequences s ON s.sequence_key='outbox:'||o.operation_id WHERE o.state='pending' ORDER BY COALESCE(s.value,0),o.created,o.operation_id LIMIT $limit", ("limit", limit)).Rows) {
            // The cast expects actor_user_id to come back as a 64-bit integer.
            if ((long)r[0] != user.Id) break;
            result.Add(JsonSerializer.Deserialize<SyncCommandEnvelope>((string)r[1])!);
        }
        return result;
    }

    /// <summary>
    /// A conflicted operation blocks every later upload, so operations are not applied past one
    /// that failed.
    /// </summary>
    void RequireUnconflictedOutbox() {
        if (ScalarLong("SELECT COUNT(*) FROM sync_outbox WHERE state='conflict'") > 0)
            throw new BusinessException("Resolve the existing synchronization conflict before uploading later operations.");
    }

    public void AcknowledgeSyncCommand(string operationId) {
        var user = Need();
        // Deletes only the caller's own row; an unknown or foreign id changes nothing and raises
        // no error.
        Atomic(() => { Execute("DELETE FROM sync_outbox WHERE operation_id=$id AND actor_user_id=$u", ("id", operationId), ("u", user.Id)); return 0; });
    }

    public void MarkSyncConflict(string operationId, string reason) {
        var user = Need();
        // Longer reasons are cut to their first 2000 characters before being stored.
        if (reason.Length > 2000) reason = reason[..2000];
        Atomic(() => { Execute("UPDATE sync_outbox SET state='conflict',error=$e WHERE operation_id=$id AND actor_user_id=$u", ("e", reason), ("id", operationId), ("u", user.Id)); return 0; });
    }

    public IReadOnlyList<SyncConflict> SynchronizationConflicts() {
        Need("admin");
        return Table("SELECT operation_id,envelope,error,created FROM sync_outbox WHERE state='conflict' ORDER BY created").Rows
            .Cast<DataRow>().Select(r => new SyncConflict((string)r[0], JsonSerializer.Deserialize<SyncCommandEnvelope>((string)r[1])!.Method, (string)r[2], (string)r[3])).ToList();
    }
    public void RetrySynchronizationConflict(string operationId) {
        Need("admin");
        // Any user's conflicted row can be put back to pending here, and its error text is
        // cleared.
        Atomic(() => { Execute("UPDATE sync_outbox SET state='pending',error='' WHERE operation_id=$id", ("id", operationId)); return 0; });
    }

    // Re-executes the original business operation with recorded IDs/date and local authorization/costing rules.
    public SyncApplyResult ApplySyncCommand(SyncCommandEnvelope command) {
        var user = Need();
        if (string.IsNullOrEmpty(command.ActorRole))
            throw new BusinessException("This queued operation predates synchronization authorization metadata. Preserve the queue and request administrator review before upgrading this replica.");
        // The server context must be set, and the envelope must name this server's tenant and this
        // database. Namespace 1 is refused, so only client devices can submit. The recorded actor
        // id and role must equal the signed-in session.
        if (_syncServerTenant is null || !SameGuid(command.Binding.TenantId, _syncServerTenant) || !SameGuid(command.Binding.LocalDatabaseId, DatabaseId) || command.Binding.Namespace < 2 || command.ActorUserId != user.Id || command.ActorRole != user.Role)
            throw new BusinessException("Synchronization tenant, database, device or actor mismatch.");
        ValidateSyncEnvelope(command);
        // Constraint violations from either database engine are rewritten into one conflict
        // message; other exceptions pass through unchanged.
        try { return Atomic(() => ApplySyncCommandCore(command, true)); }
        catch (Exception ex) when (IsSyncConstraintFailure(ex))
        { throw new BusinessException("Synchronization conflict: an identity or database constraint differs from the offline operation. Nothing was posted; review the original queued operation."); }
    }
    /// <summary>
    /// Matches SQLite's constraint error code and a fixed set of MySQL/MariaDB server error
    /// numbers.
    /// </summary>
    static bool IsSyncConstraintFailure(Exception error) => error is Microsoft.Data.Sqlite.SqliteException { SqliteErrorCode: 19 }
        || error is MySqlConnector.MySqlException { Number: 1062 or 1451 or 1452 or 1644 or 3819 or 4025 };

    /// <summary>
    /// Accepts envelopes from schema 13 up to this build's DatabaseSchemaVersion.
    /// </summary>
    static bool SupportsSynchronizationSchema(int version) => version >= 13 && version <= DatabaseSchemaVersion;

    /// <summary>
    /// Static, so every check here uses only the envelope and fixed limits, never stored data.
    /// </summary>
    static void ValidateSyncEnvelope(SyncCommandEnvelope command) {
        if (string.IsNullOrEmpty(command.ActorRole))
            throw new BusinessException("This historical operation predates synchronization authorization metadata. After resolving every local queued operation, create a verified fresh replica from the current server snapshot.");
        if (command.ActorRole is not ("admin" or "accountant" or "cashier"))
            throw new BusinessException("Invalid synchronization actor role.");
        // Limits: the arguments may hold at most 8,388,608 characters (8 × 1024 × 1024), there may
        // be at most 100,000 allocations, and CreatedAt may be at most five minutes ahead of this
        // clock and not later than the binding's offline expiry.
        if (!SupportsSynchronizationSchema(command.SchemaVersion) || !Guid.TryParseExact(command.OperationId, "N", out _) || !SyncAllowedMethods.Contains(command.Method) ||
            command.ArgumentsJson.Length > 8_388_608 || command.Allocations.Count > 100_000 || command.ExpectedVersion < 0 || command.AggregateKey?.Length > 180
            || command.Binding.Namespace is < 1 or > 899999
            || !DateTimeOffset.TryParse(command.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var createdAt)
            || createdAt > DateTimeOffset.UtcNow.AddMinutes(5) || createdAt > command.Binding.OfflineUntil
            || !DateOnly.TryParseExact(command.BusinessDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            throw new BusinessException("Invalid synchronization command envelope.");
        // Partition numbers cannot be stretched to collide with another device.
        var lower = command.Binding.Namespace * 10_000_000_000L;
        // Cannot fail here, because TryParseExact above already accepted the same text.
        var posted = DateOnly.ParseExact(command.BusinessDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
        // The business date must fall within one day of the UTC creation day: day N−1, N or N+1
        // passes, N−2 is rejected.
        if (Math.Abs(posted.DayNumber - DateOnly.FromDateTime(createdAt.UtcDateTime).DayNumber) > 1)
            throw new BusinessException("The business date does not match the recorded operation time.");
        // Each preallocated id must lie strictly inside its namespace's block of ten billion:
        // namespace 3 gives 30,000,000,001 to 39,999,999,999. A repeated table and id pair is also
        // rejected.
        if (command.Allocations.Any(a => !SyncIdentityTables.Contains(a.Table) || a.Id <= lower || a.Id >= lower + 10_000_000_000L) ||
            command.Allocations.Select(a => (a.Table, a.Id)).Distinct().Count() != command.Allocations.Count)
            throw new BusinessException("Invalid device identity allocation.");
        // Invalid JSON raises the parser's own exception here, not a BusinessException.
        using var arguments = JsonDocument.Parse(command.ArgumentsJson);
        if (command.SchemaVersion < DatabaseSchemaVersion && command.Method == "SaveJournalEntry")
            throw new BusinessException("Journal drafts and currency details require synchronization schema 15.");
        // Schema 13 envelopes may not carry cash counts or original-currency data, even though
        // those arguments may appear as null.
        if (command.SchemaVersion == 13 && ((command.Method is "OpenShift" or "CloseShift" && arguments.RootElement.TryGetProperty("cashCounts", out var counts) && counts.ValueKind != JsonValueKind.Null) || (command.Method == "CashMovement" && arguments.RootElement.TryGetProperty("original", out var original) && original.ValueKind != JsonValueKind.Null)))
            throw new BusinessException("Original currency metadata requires synchronization schema 14.");
        var aggregate = SyncAggregate(command.Method, arguments.RootElement, command.ActorUserId);
        // Creation methods have no aggregate key in their arguments, so the key comes from the
        // first allocation in a master-data table, for example "products:30000000005".
        if (aggregate is null && command.Method is "SaveProduct" or "SaveRecipeProduct" or "SaveContact" or "SaveWarehouse" or "SavePriceList" or "RegisterAsset")
        {
            var mapped = command.Allocations.FirstOrDefault(a => a.Table is "products" or "contacts" or "warehouses" or "price_lists" or "fixed_assets");
            if (mapped is not null) aggregate = $"{mapped.Table}:{mapped.Id}";
        }
        // Exact equality, so a null derived key requires a null AggregateKey.
        if (aggregate != command.AggregateKey) throw new BusinessException("Invalid synchronization record version key.");
        // A version map is always required. When there is an aggregate key, its entry must equal
        // ExpectedVersion.
        if (command.RecordVersions is null || command.RecordVersions.Count > 30_000 || command.RecordVersions.Any(p => p.Key.Length is 0 or > 180 || p.Value < 0)
            || (command.AggregateKey is not null && (!command.RecordVersions.TryGetValue(command.AggregateKey, out var first) || first != command.ExpectedVersion)))
            throw new BusinessException("Invalid synchronization record versions.");
    }

    SyncApplyResult ApplySyncCommandCore(SyncCommandEnvelope command, bool publish) {
        // A request may be absent, but if present it must be non-empty and at most 1,010,000
        // characters.
        if (command.ApplicationRequest is { Length: > 1_010_000 } or "")
            throw new BusinessException("Invalid synchronized application request.");
        if (command.ApplicationRequest is not null && ReplayApplicationRequest is null)
            throw new BusinessException("Update the application before replaying local-server operations. Pending work is preserved.");
        // The hash covers the whole serialized envelope. Resending the same operation returns its
        // stored cursor with the replay flag set to true, while reusing the id with different
        // content is refused.
        var canonical = JsonSerializer.Serialize(command);
        var hash = SyncHash(canonical);
        var existing = Table("SELECT request_hash,cursor FROM sync_applied WHERE operation_id=$id", ("id", command.OperationId));
        if (existing.Rows.Count > 0)
        {
            if ((string)existing.Rows[0][0] != hash) throw new BusinessException("Operation identifier reused for different data.");
            return new SyncApplyResult(command.OperationId, (long)existing.Rows[0][1], true);
        }
        // Optimistic concurrency: the stored version of the record must still be the one the
        // device edited against.
        if (command.AggregateKey is not null && ScalarLong("SELECT version FROM sync_versions WHERE aggregate_key=$k", ("k", command.AggregateKey)) != command.ExpectedVersion)
            throw new BusinessException("Synchronization conflict: this record was edited on another device. Review the changes.");
        // The ambient time, date, user and pull flag are saved so the finally block can restore
        // them whatever the outcome.
        var timestamp = SyncTimestamp.Value; var date = SyncDate.Value; var priorUser = User; var priorAuthoritativePull = _syncAuthoritativePull; _syncReplay = true;
        _syncReplayFirstMethod = null; _syncReplayFirstArguments = null;
        // The preallocated ids seed a queue that the replayed call must use up completely, checked
        // after the call. Mutations and touched version keys start empty so only this operation's
        // effects are compared.
        _syncReplayIds = new(command.Allocations); _syncReplayMutations.Clear(); _syncReplayVersions = command.RecordVersions; _syncReplayVersionKeys.Clear();
        // The replayed business method sees the device's original timestamp and business date
        // instead of the server's.
        SyncTimestamp.Value = command.CreatedAt; SyncDate.Value = command.BusinessDate;
        try
        {
            // When publishing, the actor's stored session is resumed. Otherwise a session is built
            // from the users row with the envelope's role, and the replay is marked as an
            // authoritative pull.
            if (publish) ResumeAuthenticatedSession(command.ActorUserId);
            else
            {
                var account = Table("SELECT username,name FROM users WHERE id=$id", ("id", command.ActorUserId));
                if (account.Rows.Count != 1) throw new BusinessException("Refresh user identities before applying this historical operation.");
                User = new Session(command.ActorUserId, (string)account.Rows[0][0], (string)account.Rows[0][1], command.ActorRole);
                _syncAuthoritativePull = true;
            }
            using var arguments = JsonDocument.Parse(command.ArgumentsJson);
            // Only public instance methods can be found; the method name was already checked
            // against SyncAllowedMethods during validation.
            var method = typeof(Store).GetMethod(command.Method, BindingFlags.Instance | BindingFlags.Public) ?? throw new BusinessException("Unsupported synchronization operation.");
            // Each parameter is filled by its name from the JSON. DeleteDocument's password is
            // derived from the business date. A fixed list of later-added parameters defaults to 0
            // or null when absent, and any other missing parameter throws.
            var args = method.GetParameters().Select(p => {
                if (command.Method == "DeleteDocument" && p.Name == "password") return (object?)InvoiceDeletionPassword(DateOnly.ParseExact(command.BusinessDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None));
                if (!arguments.RootElement.TryGetProperty(p.Name!, out var element)) {
                    if (p.Name == "flatDiscount" && command.Method == "PostDocument") return 0L;
                    if (p.Name == "pricing" && command.Method is "SaveProduct" or "SaveRecipeProduct" || p.Name == "sellingPrices" && command.Method == "PostDocument" || p.Name == "cashCounts" && command.Method is "OpenShift" or "CloseShift" || p.Name == "original" && command.Method == "CashMovement") return null;
                    throw new BusinessException("Missing synchronization argument: " + p.Name);
                }
                return JsonSerializer.Deserialize(element, p.ParameterType);
            }).ToArray();
            // With an application request, the whole request is replayed through the hook and its
            // first recorded method and arguments must match the envelope. Otherwise the method is
            // invoked directly, and the reflection wrapper is removed so the inner exception, with
            // its stack, reaches IsSyncConstraintFailure and the caller.
            if (command.ApplicationRequest is not null)
            {
                ReplayApplicationRequest!(command.ApplicationRequest);
                using var recorded = JsonDocument.Parse(_syncReplayFirstArguments ?? "null");
                if (_syncReplayFirstMethod != command.Method || !JsonElement.DeepEquals(recorded.RootElement, arguments.RootElement)) throw new BusinessException("The synchronized application request does not match its recorded operation.");
            }
            else
            try { method.Invoke(this, args); }
            catch (TargetInvocationException reflected) when (reflected.InnerException is not null)
            { ExceptionDispatchInfo.Capture(reflected.InnerException).Throw(); }
            // Every preallocated id must have been used, and the hash of the recorded mutations
            // must equal the device's FinancialSignature.
            if (_syncReplayIds.Count != 0 || MutationHash(_syncReplayMutations) != command.FinancialSignature)
                throw new BusinessException("Synchronization conflict: stock, costing or financial results differ from the original operation. Nothing was posted.");
            // The set of record keys touched during replay must equal the envelope's version map
            // exactly.
            if (command.RecordVersions is null || !_syncReplayVersionKeys.SetEquals(command.RecordVersions.Keys))
                throw new BusinessException("Synchronization record versions do not match the operation.");
            // Each record moves one version past what the device expected, for example from 4 to
            // 5.
            foreach (var (key, expected) in command.RecordVersions)
                Execute("INSERT INTO sync_versions(aggregate_key,version) VALUES($k,$v) ON CONFLICT(aggregate_key) DO UPDATE SET version=excluded.version", ("k", key), ("v", expected + 1));
            // Only published commands reach the feed; a non-published replay records cursor 0.
            var cursor = publish ? AppendSyncFeed(command.OperationId, canonical) : 0;
            // Recording the operation id and hash makes a repeated upload return at the duplicate
            // check above instead of running again.
            Execute("INSERT INTO sync_applied(operation_id,request_hash,cursor) VALUES($id,$h,$c)", ("id", command.OperationId), ("h", hash), ("c", cursor));
            return new SyncApplyResult(command.OperationId, cursor, false);
        }
        finally { _syncReplay = false; _syncReplayFirstMethod = null; _syncReplayFirstArguments = null; _syncAuthoritativePull = priorAuthoritativePull; _syncReplayIds = null; _syncReplayMutations.Clear(); _syncReplayVersions = null; _syncReplayVersionKeys.Clear(); SyncTimestamp.Value = timestamp; SyncDate.Value = date; User = priorUser; }
    }
}
