/*
 * Records each business command run on a synchronized store as a replayable envelope, and applies
 * remote feed entries in strict cursor order. BeginSyncCommand snapshots the arguments, actor,
 * time and aggregate key of the outermost command. While that command runs, inserts get ids from
 * the device range, writes to financial tables become canonical strings, and referenced record
 * versions are noted. FinishSyncTransaction then bumps those versions and writes the envelope to
 * the local outbox, or on a server to the feed. During replay the same hooks check recorded ids
 * and versions instead of capturing. Review and retirement hash the outbox so a replica is closed
 * only against the reviewed queue.
 */
using System.Data.Common;
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Security.Cryptography;
namespace Bravivia.Core;

public sealed partial class Store : IDisposable {
    /// <summary>
    /// Server-only read: it needs a server tenant, a non-negative cursor and a page of 1 to 500.
    /// Entries come strictly after the cursor in sequence order, so a client passes its last
    /// applied cursor to get the next page.
    /// </summary>
    public IReadOnlyList<SyncFeedEntry> ReadSyncFeed(long after, int limit = 100) { Need(); if (_syncServerTenant is null || after < 0 || limit is < 1 or > 500) throw new BusinessException("Invalid synchronization feed request."); return Table("SELECT seq,envelope FROM sync_feed WHERE seq>$after ORDER BY seq LIMIT $limit", ("after", after), ("limit", limit)).Rows.Cast<DataRow>().Select(r => new SyncFeedEntry((long)r[0], JsonSerializer.Deserialize<SyncCommandEnvelope>((string)r[1])!)).ToList(); }
    /// <summary>
    /// Each entry is applied in its own atomic block. Entries from another tenant or for another
    /// database reject the whole call, but earlier entries stay applied. A non-empty outbox blocks
    /// applying, so remote changes never land under unsent local work. Cursors at or below the
    /// stored one are skipped as duplicates. A gap fails, for example stored 7 with an entry at 9,
    /// so the feed is applied without holes.
    /// </summary>
    public void ApplySyncFeed(IReadOnlyList<SyncFeedEntry> entries) { Need(); if (_syncBinding is null || entries.Count > 500) throw new BusinessException("Invalid synchronization feed."); foreach (var entry in entries) { if (!SameGuid(entry.Command.Binding.TenantId, _syncBinding.TenantId) || !SameGuid(entry.Command.Binding.LocalDatabaseId, DatabaseId)) throw new BusinessException("Remote synchronization tenant mismatch."); if (Atomic(() => { Need(); if (ScalarLong("SELECT COUNT(*) FROM sync_outbox") > 0) throw new BusinessException("Upload or resolve local changes before applying remote changes."); var before = long.TryParse(SyncState("cursor"), out var stored) ? stored : 0; if (entry.Cursor <= before) return false; if (entry.Cursor != before + 1) throw new BusinessException("Synchronization feed is incomplete. Request the missing records first."); // A server-only marker; it never touches business tables or stock movements.
// Returning true ends the loop after the marker, so later entries in the same batch wait until
// identities are refreshed. Ordinary commands are validated, replayed, and advance the cursor by
// exactly one.
if (entry.Command.Method == "IdentityRefreshRequired") { SaveSyncState("identity_refresh", "1"); SaveSyncState("cursor", entry.Cursor.ToString(CultureInfo.InvariantCulture)); return true; } ValidateSyncEnvelope(entry.Command); ApplySyncCommandCore(entry.Command, false); SaveSyncState("cursor", entry.Cursor.ToString(CultureInfo.InvariantCulture)); return false; })) return; } }

    /// <summary>
    /// The admin check runs again inside the atomic block, so the review is read under the same
    /// checks as the transaction.
    /// </summary>
    public SyncReview ExportSynchronizationReview() { Need("admin"); return Atomic(() => { Need("admin"); return ReadSynchronizationReview(); }); }
    /// <summary>
    /// Rows are ordered by their outbox sequence, then creation time and id, so the hash is stable
    /// for an unchanged queue. The hash covers raw column values, not parsed commands, so any edit
    /// to state, error or envelope changes it. A row whose envelope deserializes to null stops the
    /// export.
    /// </summary>
    SyncReview ReadSynchronizationReview() { var rows = Table("SELECT o.operation_id,o.actor_user_id,o.envelope,o.state,o.error,o.created,COALESCE(s.value,0) AS sequence FROM sync_outbox o LEFT JOIN sync_sequences s ON s.sequence_key='outbox:'||o.operation_id ORDER BY COALESCE(s.value,0),o.created,o.operation_id").Rows.Cast<DataRow>().ToArray(); var hash = SyncHash(JsonSerializer.Serialize(rows.Select(row => row.ItemArray).ToArray())); var entries = rows.Select(row => { var command = JsonSerializer.Deserialize<SyncCommandEnvelope>((string)row[2]) ?? throw new BusinessException("The synchronization queue contains an invalid command; preserve this database for administrator review."); return new SyncReviewEntry((string)row[0], (long)row[1], command.Method, (string)row[3], (string)row[4], (string)row[5], command.ArgumentsJson); }).ToArray(); return new SyncReview(entries, hash); }

    /// <summary>Preserves and closes a replica after a verified replacement database has been adopted.</summary>
    public void RetireSynchronizationReplica(string replacementProfileId, string archiveSha256, string expectedQueueHash) { Need("admin"); if (_syncBinding is null || !Guid.TryParse(replacementProfileId, out var replacement) || !IsSha256(archiveSha256) || !IsSha256(expectedQueueHash)) throw new BusinessException("A registered replica, replacement profile and verified archive fingerprint are required."); Atomic(() => { Need("admin"); if (!string.Equals(ReadSynchronizationReview().QueueHash, expectedQueueHash, StringComparison.OrdinalIgnoreCase)) throw new BusinessException("The synchronization queue changed after review. Create and verify a new archive before replacing this replica."); SaveSyncState("retired_to", replacement.ToString("N")); SaveSyncState("retired_archive_sha256", archiveSha256.ToLowerInvariant()); SaveSyncState("retired_at", Now); Audit("synchronization_replica_retired", $"Replacement profile {replacement:N}; archive SHA-256 {archiveSha256.ToLowerInvariant()}; queue SHA-256 {expectedQueueHash.ToLowerInvariant()}"); return 0; }); }

    /// <summary>
    /// Accepts 64 hex digits in either case, and callers compare fingerprints case-insensitively.
    /// </summary>
    static bool IsSha256(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Retirement is detected by a non-empty retired_to state. It is only checked once the sync
    /// schema is ready and the store is bound as a replica.
    /// </summary>
    void RequireSynchronizationNotRetired() { if (_syncSchemaReady && _syncBinding is not null && SyncState("retired_to").Length > 0) throw new BusinessException("This replica was replaced and is retained only for archived review. Open the verified replacement company; its original queued work remains preserved for manual reconciliation."); }
    /// <summary>
    /// Off while the sync store is initializing; otherwise on for bound replicas, servers and
    /// replay, which all need range-based ids.
    /// </summary>
    bool SyncIdentitiesEnabled => !_syncInitializing && (_syncBinding is not null || _syncServerTenant is not null || _syncReplay);
    /// <summary>
    /// Opens the sync scope around a business command. Nested calls reuse the outermost capture, so
    /// one envelope covers the whole operation.
    /// </summary>
    IDisposable BeginSyncCommand(string method, object arguments) {
        // Replay captures nothing new. It remembers the first method and its arguments, and checks
        // that referenced record versions match the recorded ones.
        if (_syncReplay) { if (_syncReplayFirstMethod is null) { _syncReplayFirstMethod = method; _syncReplayFirstArguments = JsonSerializer.Serialize(arguments); } TrackSyncMethodVersions(method, arguments); return new SyncScope(this, false); }
        // An unbound store, or one still initializing, gets a scope that tracks nothing.
        if (_syncInitializing || _syncBinding is null && _syncServerTenant is null) return new SyncScope(this, false);
        RefreshSyncBinding();
        Need();
        if (_syncBinding is not null) {
            // Lets a caller veto the command for the current binding before any capture starts.
            SynchronizationAuthorizationCheckpoint?.Invoke(_syncBinding);
        }
        // A pending identity refresh, set by the feed marker, blocks all new local changes until
        // the company is refreshed.
        if (SyncState("identity_refresh") == "1") throw new BusinessException("User permissions changed online. Refresh the company from the cloud before making changes.");
        // Only the outermost scope builds the capture. The operation id is a new GUID and creation
        // time uses the synchronization clock. If a transaction is already open, expected versions
        // are read at once; otherwise BeginSyncTransaction fills them in later. SyncTimestamp and
        // SyncDate hold the captured values until ClearSyncCapture.
        _syncScopeDepth++; if (_syncCapture is null) { var json = JsonSerializer.Serialize(arguments); using var document = JsonDocument.Parse(json); var aggregate = SyncAggregate(method, document.RootElement, User.Id); var created = SynchronizationNow(_syncBinding).ToString("O", CultureInfo.InvariantCulture); var businessDate = Today; _syncCapture = new SyncCapture { OperationId = Guid.NewGuid().ToString("N"), Method = method, ArgumentsJson = json, CreatedAt = created, BusinessDate = businessDate, Actor = User.Id, ActorRole = User.Role, AggregateKey = aggregate, ApplicationRequest = _currentApplicationRequest, LanAuthorization = LanSynchronizationAuthorization }; if (_tx is not null) BeginSyncTransaction(); SyncTimestamp.Value = created; SyncDate.Value = businessDate; } TrackSyncMethodVersions(method, arguments); return new SyncScope(this, true); }
    /// <summary>
    /// Every nested command adds its own aggregate to the tracked versions. A POS visibility change
    /// also depends on the shared pos_layout record.
    /// </summary>
    void TrackSyncMethodVersions(string method, object arguments) { using var document = JsonDocument.Parse(JsonSerializer.Serialize(arguments)); var aggregate = SyncAggregate(method, document.RootElement, User.Id); if (aggregate is not null) TrackSyncRecordVersion(aggregate); if (method == "SetProductPosVisibility") TrackSyncRecordVersion("pos_layout"); }
    /// <summary>
    /// In replay, a key missing from the recorded versions or a different current version is a
    /// conflict. While capturing, only the first sighting is kept. Outside a transaction it stores
    /// -1, which BeginSyncTransaction replaces with the real version.
    /// </summary>
    void TrackSyncRecordVersion(string key) { if (_syncReplay) { if (_syncReplayVersions is null || !_syncReplayVersions.TryGetValue(key, out var expected) || ScalarLong("SELECT version FROM sync_versions WHERE aggregate_key=$k", ("k", key)) != expected) throw new BusinessException("Synchronization conflict: a referenced record was edited on another device."); _syncReplayVersionKeys.Add(key); return; } if (_syncCapture is not null && !_syncCapture.RecordVersions.ContainsKey(key)) _syncCapture.RecordVersions[key] = _tx is null ? -1 : ScalarLong("SELECT version FROM sync_versions WHERE aggregate_key=$k", ("k", key)); }
    /// <summary>
    /// Clears the ambient timestamp and date together with the capture, so the next command cannot
    /// inherit them.
    /// </summary>
    void ClearSyncCapture() { if (_syncCapture is null) return; _syncCapture = null; SyncTimestamp.Value = null; SyncDate.Value = null; }
    // Credentials are never part of the offline queue; a replica bound to the cloud
    // must manage them through the cloud session.
    void RequireOnlineCredentialManagement() { if (_syncBinding is not null) throw new BusinessException("Manage passwords, PINs and user access through the cloud while connected. No credentials are stored in the offline queue."); }
    /// <summary>
    /// Identity changes are captured only as the refresh marker with empty arguments, never as
    /// credential data.
    /// </summary>
    IDisposable BeginIdentityChange() { RequireOnlineCredentialManagement(); return BeginSyncCommand("IdentityRefreshRequired", new { }); }
    (string Sql, (string, object?)[] Arguments) AddMovementOrder(string sql, (string, object?)[] args) { var match = System.Text.RegularExpressions.Regex.Match(sql, @"^(INSERT(?: OR IGNORE)? INTO movements)\(([^)]+)\) VALUES\("); if (!match.Success || match.Groups[2].Value.Split(',').Any(c=>c.Trim()=="record_order")) return (sql, args); var order = checked(Math.Max(ScalarLong("SELECT COALESCE(MAX(record_order),0) FROM movements"), ScalarLong("SELECT COALESCE(MAX(movement_id),0) FROM stock_count_checkpoints"))+1); return (match.Groups[1].Value+"("+match.Groups[2].Value+",record_order) VALUES("+sql[match.Length..^1]+",$record_order)", args.Append(("record_order", order)).ToArray()); }
    /// <summary>
    /// Ids are namespace × 10,000,000,000 + counter. For namespace 3 with no stored counter, the
    /// highest existing id above 30,000,000,000 and below 40,000,000,000 seeds it; with none, the
    /// first id is 30,000,000,001. Replay dequeues the recorded id in order and raises the counter
    /// with MAX so it never moves backwards. Master-data ids are version-tracked as table:id.
    /// </summary>
    long AllocateSyncId(string table) { if (!SyncIdentityTables.Contains(table)) throw new InvalidOperationException("Unknown identity table."); if (_tx is null) throw new InvalidOperationException("Identity allocation requires a transaction."); if (_syncReplay) { if (_syncReplayIds is null || !_syncReplayIds.TryDequeue(out var expected) || expected.Table != table) throw new BusinessException("Synchronization conflict: changed operation identity allocation."); var expectedId = expected.Id; var expectedNamespace = expectedId / 10000000000; var expectedCounterKey = expectedNamespace.ToString(CultureInfo.InvariantCulture)+":"+table; var expectedCounter = expectedId % 10000000000; Execute("INSERT INTO sync_sequences(sequence_key,value) VALUES($k,$v) ON CONFLICT(sequence_key) DO UPDATE SET value=MAX(sync_sequences.value,excluded.value)", ("k", expectedCounterKey), ("v", expectedCounter)); if (table is "products" or "contacts" or "warehouses" or "price_lists" or "fixed_assets") TrackSyncRecordVersion(table+":"+expectedId); return expectedId; } var ns = _syncBinding?.Namespace ?? _syncServerNamespace; var key = ns.ToString(CultureInfo.InvariantCulture)+":"+table; var counter=ScalarLong("SELECT value FROM sync_sequences WHERE sequence_key=$k",("k",key)); if(counter==0){ var lower=ns*10000000000L; counter=Math.Max(0,ScalarLong("SELECT COALESCE(MAX(id),$lower) FROM "+table+" WHERE id>$lower AND id<$upper",("lower",lower),("upper",lower+10000000000L))-lower);} var next=checked(counter+1); if(next>=10000000000) throw new BusinessException("Device identity range exhausted. Register a new device range."); Execute("INSERT INTO sync_sequences(sequence_key,value) VALUES($k,$v) ON CONFLICT(sequence_key) DO UPDATE SET value=excluded.value",("k",key),("v",next)); var id=checked(ns*10000000000L+next); _syncCapture?.Allocations.Add(new SyncIdAllocation(table,id)); if (table is "products" or "contacts" or "warehouses" or "price_lists" or "fixed_assets") TrackSyncRecordVersion(table+":"+id); return id; }

    /// <summary>
    /// Increments and stores a named counter inside the current transaction. The outbox order uses
    /// it, so queued operations keep their local commit order.
    /// </summary>
    long NextSyncSequence(string key) { var value=checked(ScalarLong("SELECT value FROM sync_sequences WHERE sequence_key=$k",("k",key))+1); Execute("INSERT INTO sync_sequences(sequence_key,value) VALUES($k,$v) ON CONFLICT(sequence_key) DO UPDATE SET value=excluded.value",("k",key),("v",value)); return value; }
    (string Sql, (string, object?)[] Arguments) AddSyncIdentity(string sql, (string, object?)[] args) { if (!SyncIdentitiesEnabled) return (sql, args); var match = System.Text.RegularExpressions.Regex.Match(sql, @"^(INSERT(?: OR IGNORE)? INTO )([a-z_]+)\(([^)]+)\) VALUES\("); if (!match.Success || !SyncIdentityTables.Contains(match.Groups[2].Value) || match.Groups[3].Value.Split(',').Any(c=>c.Trim()=="id")) return (sql,args); var id=AllocateSyncId(match.Groups[2].Value); return (match.Groups[1].Value+match.Groups[2].Value+"(id,"+match.Groups[3].Value+") VALUES($sync_id,"+sql[match.Length..],args.Append(("sync_id",id)).ToArray()); }    static string CanonicalSyncValue(object? value) { if (value is null or DBNull) return "NULL"; var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""; return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n.ToString("G29", CultureInfo.InvariantCulture) : text; }
    /// <summary>
    /// Writes to tables not prefixed sync_ or application_ mark the capture as mutating.
    /// Financial-table writes also become "sql|rows|name:value" with arguments sorted by name.
    /// Upserts that touch rows count as 1. Numbers are normalized through decimal G29, so 2.50 and
    /// 2.5 match. Replay collects the same strings for hash comparison.
    /// </summary>
    void RecordSyncMutation(string sql, (string Name, object? Value)[] args, int affected) { if (_syncCapture is null && !_syncReplay) return; var match = System.Text.RegularExpressions.Regex.Match(sql, "^(?:INSERT(?: OR IGNORE)? INTO|UPDATE|DELETE FROM) ([a-z_]+)"); if (!match.Success) return; if (_syncCapture is not null && !match.Groups[1].Value.StartsWith("sync_", StringComparison.Ordinal) && !match.Groups[1].Value.StartsWith("application_", StringComparison.Ordinal)) _syncCapture.HasMutation=true; if (!SyncFinancialTables.Contains(match.Groups[1].Value)) return; var rows=sql.Contains("ON CONFLICT", StringComparison.Ordinal)&&affected>0?1:affected; var canonical=sql+"|"+rows.ToString(CultureInfo.InvariantCulture)+"|"+string.Join("|",args.OrderBy(a=>a.Name,StringComparer.Ordinal).Select(a=>a.Name+":"+CanonicalSyncValue(a.Value))); if (_syncReplay) _syncReplayMutations.Add(canonical); else _syncCapture!.FinancialMutations.Add(canonical); }

    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 text.
    /// </summary>
    static string SyncHash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Order matters: the same mutations in a different sequence give a different hash.
    /// </summary>
    static string MutationHash(IEnumerable<string> mutations) => SyncHash(string.Join("\n", mutations));
    /// <summary>
    /// Maps a command to the record it edits, for optimistic versioning. For example, SaveContact
    /// with id 7 gives "contacts:7", while id 0, a new record, gives null. Settings-type commands
    /// share "company_settings", and preferences are per user. The selling-price and
    /// discount-permission methods read nested properties that must be present.
    /// </summary>
    static string? SyncAggregate(string method, JsonElement args, long user) { long Number(string name) => args.TryGetProperty(name, out var v) && v.TryGetInt64(out var n) ? n : 0; var id = Number("id"); var productId = Number("productId"); if (method == "SetProductSellingPrices") return "products:" + args.GetProperty("prices").GetProperty("ProductId").GetInt64(); if (method == "SaveSaleDiscountPermission") return "discount_permission:" + args.GetProperty("permission").GetProperty("UserId").GetInt64(); return method switch { "SaveProduct" or "SaveRecipeProduct" or "SaveRecipe" or "RemoveProduct" when id > 0 => "products:" + id, "SaveUnit" or "SaveBarcodes" or "SetListPrice" when productId > 0 => "products:" + productId, "SetProductPosVisibility" when id > 0 => "products:" + id, "SaveContact" when id > 0 => "contacts:" + id, "SaveWarehouse" when id > 0 => "warehouses:" + id, "SavePriceList" when id > 0 => "price_lists:" + id, "EditAsset" when id > 0 => "fixed_assets:" + id, "SaveJournalEntry" when id > 0 => "manual_journal_entries:" + id, "ClosePeriod" or "SetDollarRate" or "SaveSettings" or "SetCurrencyRate" or "SetSecondaryCurrency" or "SetAllowNegativeStock" or "SaveReceiptPreferences" => "company_settings", "SavePosLayout" => "pos_layout", "SetSidebarVisible" or "SetTheme" or "SetShowPosCardPrices" => "preferences:" + user, _ => null }; }

    /// <summary>
    /// Runs once a transaction opens. It refuses retired replicas and reads the aggregate's
    /// expected version. It also fills in record versions that were noted before the transaction as
    /// -1.
    /// </summary>
    void BeginSyncTransaction() { RequireSynchronizationNotRetired(); var key=_syncCapture?.AggregateKey; if(key is not null && _syncCapture is not null) _syncCapture.ExpectedVersion=ScalarLong("SELECT version FROM sync_versions WHERE aggregate_key=$k", ("k", key)); if(_syncCapture is not null) foreach(var recordKey in _syncCapture.RecordVersions.Where(p=>p.Value<0).Select(p=>p.Key).ToArray()) _syncCapture.RecordVersions[recordKey]=ScalarLong("SELECT version FROM sync_versions WHERE aggregate_key=$k",("k",recordKey)); }
    void FinishSyncTransaction() {
        // Persists at most once per capture, and only when something outside the sync tables was
        // written. Replay never writes a new envelope.
        if (_syncReplay || _syncCapture is null || _syncCapture.Persisted || !_syncCapture.HasMutation) return;
        var capture = _syncCapture;
        // New records had no id when the command began, so the aggregate comes from the first
        // master-data id allocated.
        if (capture.AggregateKey is null && capture.Method is "SaveProduct" or "SaveRecipeProduct" or "SaveContact" or "SaveWarehouse" or "SavePriceList" or "RegisterAsset") {
            var created = capture.Allocations.FirstOrDefault(a => a.Table is "products" or "contacts" or "warehouses" or "price_lists" or "fixed_assets");
            if (created is not null) capture.AggregateKey = created.Table + ":" + created.Id;
        }
        // Each tracked record moves one past the version read when it was captured, so concurrent
        // edits on another device conflict on replay.
        foreach (var row in capture.RecordVersions) Execute("INSERT INTO sync_versions(aggregate_key,version) VALUES($k,$v) ON CONFLICT(aggregate_key) DO UPDATE SET version=excluded.version", ("k", row.Key), ("v", row.Value + 1));
        // Servers have no binding, so one is built from the server tenant and namespace with no
        // expiry.
        var binding = _syncBinding ?? new SyncBinding(_syncServerTenant!, "server", DatabaseId!, _syncServerNamespace, DateTimeOffset.MaxValue);
        // The hash of the serialized envelope is stored with the applied operation, so a resent
        // operation can be matched against it.
        string json = JsonSerializer.Serialize(new SyncCommandEnvelope(capture.OperationId, capture.Actor, capture.Method, capture.ArgumentsJson, capture.Allocations.ToArray(), capture.AggregateKey, capture.ExpectedVersion, MutationHash(capture.FinancialMutations), capture.CreatedAt, capture.BusinessDate, binding, DatabaseSchemaVersion, capture.RecordVersions, capture.ActorRole, capture.ApplicationRequest, capture.LanAuthorization)); string hash=SyncHash(json);
        // A client queues the envelope as pending and numbers it with outbox_order; a server
        // appends it to the feed and keeps the feed sequence.
        long feedSequence=0; if (_syncServerTenant is null) { var order=NextSyncSequence("outbox_order"); Execute("INSERT INTO sync_sequences(sequence_key,value) VALUES($k,$v)",("k","outbox:"+capture.OperationId),("v",order)); Execute("INSERT INTO sync_outbox(operation_id,envelope,actor_user_id,state,error,created) VALUES($id,$e,$u,'pending','',$t)",("id",capture.OperationId),("e",json),("u",capture.Actor),("t",Now)); } else feedSequence=AppendSyncFeed(capture.OperationId,json);
        // The applied cursor is 0 on clients and the feed position on servers.
        Execute("INSERT INTO sync_applied(operation_id,request_hash,cursor) VALUES($id,$h,$c)", ("id", capture.OperationId), ("h", hash), ("c", feedSequence)); capture.Persisted=true; }

    /// <summary>Returns net, tax and total.</summary>
    public (long Net, long Tax, long Total) Quote(IReadOnlyList<CartLine> lines, int discountBps = 0, long flatDiscount = 0) { var quote = QuoteDetails(lines, discountBps, flatDiscount); return (quote.Net, quote.Tax, quote.Total); }

    /// <summary>
    /// Lines grouped under one product must agree on unit, batch, expiry and price list. An empty
    /// group also fails, because its distinct count is 0.
    /// </summary>
    static void ValidateGroup(IEnumerable<CartLine> lines) {
        if (lines.Select(l => (l.Unit, l.BatchCode, l.Expiry, l.PriceListId)).Distinct().Count() != 1) throw new BusinessException("كرر الصنف بوحدة وقائمة سعر ودفعة واحدة في الفاتورة.");
    }
}
