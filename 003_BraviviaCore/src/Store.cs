/*
 * Persists per-user display preferences, runs idempotent, version-checked application commands,
 * and produces, encrypts and restores database backups. It also suggests and labels product
 * barcodes, fills per-line sales analytics and reports per-invoice profit. Preference setters and
 * command execution write inside Atomic, so a row and its audit entry, or a result and its version
 * bump, commit together. EnsureApplicationSchema must succeed outside any transaction before
 * RunApplicationCommand or ApplicationVersion reads the command tables. Backup goes through
 * Snapshot and then compresses and encrypts the copy, while the static Restore reverses that into
 * a new file before moving it to its final name.
 */
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using MySqlConnector;
namespace Bravivia.Core;
public sealed partial class Store : IDisposable
{
    private bool _applicationSchemaReady;
    private string _currentApplicationRequest;
    /// <summary>
    /// Combines sale lines as positive rows and returned lines as negated rows, so summing the CTE
    /// gives net figures. Sales are filtered by document date and returns by return date. When
    /// $role is 'cashier', only documents of $user count.
    /// </summary>
    const string SalesEvents = @"
WITH events AS(
  SELECT l.product_id,a.category,l.qty AS qty,l.net AS revenue,l.cost AS cost,a.cost_known FROM document_lines l JOIN documents d ON d.id=l.document_id JOIN line_analytics a ON a.line_id=l.id WHERE d.kind='sale' AND d.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user)
  UNION ALL
  SELECT l.product_id,a.category,-x.qty,-x.net,-x.cost,a.cost_known FROM return_line_analytics x JOIN returns r ON r.id=x.return_id JOIN documents d ON d.id=r.document_id JOIN document_lines l ON l.id=x.line_id JOIN line_analytics a ON a.line_id=l.id WHERE d.kind='sale' AND r.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user)
)";
    public const string DefaultTheme="blue";
    readonly DbConnection _db; DbTransaction _tx;
    public const int DatabaseSchemaVersion=15;
    bool _syncSchemaReady; SyncBinding _syncBinding; string _syncServerTenant;
    /// <summary>
    /// Visible unless the stored value is exactly "0", so a missing preference row or no signed-in
    /// user both mean shown.
    /// </summary>
    public bool SidebarVisible{get{return User==null||!Equals(Scalar("SELECT value FROM user_preferences WHERE user_id=$u AND key='sidebar_visible'",("u",User.Id)),"0");}}
    public bool ShowPosCardPrices{get{return User==null||!Equals(Scalar("SELECT value FROM user_preferences WHERE user_id=$u AND key='show_pos_card_prices'",("u",User.Id)),"0");}}

    /// <summary>
    /// Stores "1" or "0" through an upsert keyed on (user_id,key), so repeated calls overwrite one
    /// row. The audit entry is written in the same Atomic block.
    /// </summary>
    public void SetShowPosCardPrices(bool visible) {
        // The sync scope records the method name and its argument object around the change.
        using (BeginSyncCommand("SetShowPosCardPrices",new{visible})) {
            var u=Need();
            Atomic(()=>{
                Execute("INSERT INTO user_preferences(user_id,key,value) VALUES($u,'show_pos_card_prices',$v) ON CONFLICT(user_id,key) DO UPDATE SET value=excluded.value",("u",u.Id),("v",visible?"1":"0"));
                Audit("pos_card_prices_visibility",visible?"shown":"hidden"); return 0;});
        }
    }
    /// <summary>
    /// Same upsert and audit pattern as SetShowPosCardPrices, for the sidebar preference.
    /// ShowPosCardPrices and SidebarVisible read these rows back, treating only "0" as hidden.
    /// </summary>
    public void SetSidebarVisible(bool visible)
    {
        using (BeginSyncCommand("SetSidebarVisible",new{visible}))
        {
        var u=Need();
        Atomic(()=>{
            Execute("INSERT INTO user_preferences(user_id,key,value) VALUES($u,'sidebar_visible',$v) ON CONFLICT(user_id,key) DO UPDATE SET value=excluded.value",("u",u.Id),("v",visible?"1":"0"));
            Audit("sidebar_visibility",visible?"shown":"hidden");return 0;});
        }
    }
    bool _syncReplay,_syncAuthoritativePull,_syncInitializing;
    /// <summary>
    /// Six sync tables for SQLite. SyncMySqlSchema declares the same set with MySQL types and
    /// InnoDB.
    /// </summary>
    const string SyncSqliteSchema=@"CREATE TABLE IF NOT EXISTS sync_outbox(operation_id TEXT PRIMARY KEY,envelope TEXT NOT NULL,actor_user_id INTEGER NOT NULL,state TEXT NOT NULL DEFAULT 'pending',error TEXT NOT NULL DEFAULT '',created TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS sync_feed(seq INTEGER PRIMARY KEY AUTOINCREMENT,operation_id TEXT NOT NULL UNIQUE,envelope TEXT NOT NULL,created TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS sync_applied(operation_id TEXT PRIMARY KEY,request_hash TEXT NOT NULL,cursor INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS sync_versions(aggregate_key TEXT PRIMARY KEY,version INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS sync_sequences(sequence_key TEXT PRIMARY KEY,value INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS sync_state(key TEXT PRIMARY KEY,value TEXT NOT NULL);";
    const string SyncMySqlSchema=@"CREATE TABLE IF NOT EXISTS sync_outbox(operation_id VARCHAR(32) PRIMARY KEY,envelope LONGTEXT NOT NULL,actor_user_id BIGINT NOT NULL,state VARCHAR(20) NOT NULL DEFAULT 'pending',error TEXT NOT NULL,created VARCHAR(40) NOT NULL) ENGINE=InnoDB;
CREATE TABLE IF NOT EXISTS sync_feed(seq BIGINT PRIMARY KEY AUTO_INCREMENT,operation_id VARCHAR(32) NOT NULL UNIQUE,envelope LONGTEXT NOT NULL,created VARCHAR(40) NOT NULL) ENGINE=InnoDB;
CREATE TABLE IF NOT EXISTS sync_applied(operation_id VARCHAR(32) PRIMARY KEY,request_hash CHAR(64) NOT NULL,cursor BIGINT NOT NULL DEFAULT 0) ENGINE=InnoDB;
CREATE TABLE IF NOT EXISTS sync_versions(aggregate_key VARCHAR(180) PRIMARY KEY,version BIGINT NOT NULL) ENGINE=InnoDB;
CREATE TABLE IF NOT EXISTS sync_sequences(sequence_key VARCHAR(100) PRIMARY KEY,value BIGINT NOT NULL) ENGINE=InnoDB;
CREATE TABLE IF NOT EXISTS sync_state(`key` VARCHAR(100) PRIMARY KEY,value TEXT NOT NULL) ENGINE=InnoDB;";

    SyncCapture _syncCapture;
    int _syncScopeDepth;
    Queue<SyncIdAllocation> _syncReplayIds;
    IReadOnlyDictionary<string,long> _syncReplayVersions;
    string _syncReplayFirstMethod,_syncReplayFirstArguments;
    internal bool CaptureApplicationReceipts {get;set;}
    internal Action<string> ReplayApplicationRequest {get;set;}

    /// <summary>
    /// Creates the command and version tables once per Store. It refuses to run inside a business
    /// transaction, so DDL never mixes with an open unit of work.
    /// </summary>
    void EnsureApplicationSchema()
    {
        if(_applicationSchemaReady) return;
        if(_tx!=null) throw new InvalidOperationException("Initialize the command schema before starting a business transaction.");
        long tables=ScalarLong(IsMySql
            ?"SELECT COUNT(*) FROM information_schema.tables WHERE table_schema=DATABASE() AND table_name IN ('application_commands','application_versions')"
            :"SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('application_commands','application_versions')");
        // Both tables present means a prior run finished. Exactly one present is treated as a
        // broken schema rather than repaired here.
        if(tables==2){_applicationSchemaReady=true; return;}
        if(tables!=0) throw new BusinessException("The application command schema is incomplete. Run the verified database upgrade before continuing.");
        Execute(IsMySql
            ?@"CREATE TABLE IF NOT EXISTS application_commands(
  operation_id VARCHAR(32) CHARACTER SET ascii COLLATE ascii_bin PRIMARY KEY,
  kind VARCHAR(80) NOT NULL,request_hash CHAR(64) NOT NULL,user_id BIGINT NOT NULL,
  result_json LONGTEXT NOT NULL,version BIGINT NOT NULL,created VARCHAR(40) NOT NULL
) ENGINE=InnoDB;
CREATE TABLE IF NOT EXISTS application_versions(
  aggregate_key VARCHAR(180) CHARACTER SET utf8mb4 COLLATE utf8mb4_bin PRIMARY KEY,
  version BIGINT NOT NULL
) ENGINE=InnoDB;"
            :@"CREATE TABLE IF NOT EXISTS application_commands(
  operation_id TEXT PRIMARY KEY,kind TEXT NOT NULL,request_hash TEXT NOT NULL,user_id INTEGER NOT NULL,
  result_json TEXT NOT NULL,version INTEGER NOT NULL,created TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS application_versions(aggregate_key TEXT PRIMARY KEY,version INTEGER NOT NULL);");
        _applicationSchemaReady=true;
    }

    /// <summary>
    /// Returns the current version of an aggregate so a caller can pass it back as expectedVersion
    /// to RunApplicationCommand.
    /// </summary>
    public long ApplicationVersion(string aggregateKey)
    {
        Need();
        ValidateAggregateKey(aggregateKey);
        EnsureApplicationSchema();
        return ScalarLong("SELECT version FROM application_versions WHERE aggregate_key=$key",("key",aggregateKey));
    }

    static void ValidateAggregateKey(string key)
    {
        // 180 matches the VARCHAR(180) key column in both application_versions and sync_versions.
        if(string.IsNullOrWhiteSpace(key) || key.Length>180 || key.Any(char.IsControl)) throw new BusinessException("Invalid record version key.");
    }

    /// <summary>
    /// Runs action at most once per operationId and records its result. A repeated call with the
    /// same id, kind, hash and user returns the stored result with the third receipt flag set to
    /// true. When aggregateKey is given, the command runs only if expectedVersion equals the stored
    /// version, which it then increments.
    /// </summary>
    internal ApplicationCommandReceipt RunApplicationCommand(string operationId,string kind,string requestHash,string aggregateKey,long? expectedVersion,Func<string> action,string requestJson=null)
    {
        var user=Need();
        // The operation id must be a 32-hex-digit Guid in "N" format and the hash exactly 64
        // characters, matching CHAR(64). The kind must be 1 to 80 characters.
        if(!Guid.TryParseExact(operationId,"N",out _) || kind.Length is 0 or >80 || requestHash.Length!=64 || expectedVersion is < 0)
            throw new BusinessException("Invalid command envelope.");
        if(aggregateKey!=null) ValidateAggregateKey(aggregateKey);
        EnsureApplicationSchema();
        // The previous request is saved and restored in finally, so a nested command does not
        // leave its request JSON behind for the outer one.
        var outer=_currentApplicationRequest;
        if(CaptureApplicationReceipts && !_syncReplay)
            _currentApplicationRequest=requestJson ?? throw new BusinessException("A typed request is required for a local-server command.");
        try {
        return Atomic(() => {
            var existing=Table("SELECT kind,request_hash,user_id,result_json,version FROM application_commands WHERE operation_id=$id",("id",operationId));
            if(existing.Rows.Count>0) {
                var r=existing.Rows[0];
                // Reusing an id for a different kind, payload hash or user is rejected instead of
                // returning someone else's result.
                if((string)r["kind"]!=kind || (string)r["request_hash"]!=requestHash || Convert.ToInt64(r["user_id"],CultureInfo.InvariantCulture)!=user.Id)
                    throw new BusinessException("The operation identifier has already been used for a different request.");
                return new ApplicationCommandReceipt((string)r["result_json"],Convert.ToInt64(r["version"],CultureInfo.InvariantCulture),true);
            }
            long current=aggregateKey==null?0:ScalarLong("SELECT version FROM application_versions WHERE aggregate_key=$key",("key",aggregateKey));
            // A null expectedVersion never equals a number, so commands on an aggregate must
            // always state the version they read. Example: stored 3, expected 3 runs and stores 4;
            // a second device still sending 3 is rejected.
            if(aggregateKey!=null && expectedVersion!=current) throw new BusinessException("This record was changed on another device. Reload and review the changes before saving.");
            var result=action();
            if(aggregateKey!=null) {
                // checked makes a version overflow throw inside the transaction instead of
                // wrapping to a negative value.
                current=checked(current+1);
                Execute("INSERT INTO application_versions(aggregate_key,version) VALUES($key,$version) ON CONFLICT(aggregate_key) DO UPDATE SET version=excluded.version",("key",aggregateKey),("version",current));
            }
            // Commands without an aggregate are recorded with the version left at 0.
            Execute("INSERT INTO application_commands(operation_id,kind,request_hash,user_id,result_json,version,created) VALUES($id,$kind,$hash,$user,$result,$version,$created)",
                ("id",operationId),("kind",kind),("hash",requestHash),("user",user.Id),("result",result),("version",current),("created",Now));
            return new ApplicationCommandReceipt(result,current,false);
        });
        } finally {
            _currentApplicationRequest=outer;
        }
    }

    /// <summary>
    /// Writes a copy of the company database to a new file that must not already exist and must not
    /// be the live database path (compared case-insensitively). MySQL databases are exported, and
    /// SQLite ones are copied with the online backup API.
    /// </summary>
    public void Snapshot(string target)
    {
        Need("admin","accountant");
        if(File.Exists(target)||System.IO.Path.GetFullPath(target).Equals(this.Path,StringComparison.OrdinalIgnoreCase)) throw new BusinessException("اختر ملف نسخ احتياطي جديدًا.");
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(target)));
        // Audit is skipped while a sync command is being captured or replayed.
        if(IsMySql){ ExportMySqlSnapshot(target,DatabaseSchemaVersion); if(_syncCapture==null && !_syncReplay) Audit("backup_created",System.IO.Path.GetFileName(target)); return; }
        var options=new SqliteConnectionStringBuilder{DataSource=target,Pooling=false}; using var copy=new SqliteConnection(options.ToString());
        // Inside an open transaction the own connection cannot be copied (SQLITE_BUSY), so a read-only
        // connection copies the last committed state instead.
        using var source=_tx is null?null:new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=this.Path,Mode=SqliteOpenMode.ReadOnly,Pooling=false}.ToString());
        try{copy.Open();source?.Open();(source??(SqliteConnection)_db).BackupDatabase(copy);if(_syncCapture==null && !_syncReplay)Audit("backup_created",System.IO.Path.GetFileName(target));}
        catch { copy.Dispose(); File.Delete(target); throw; }
    }
    /// <summary>
    /// Produces an encrypted file laid out as magic (8 bytes), salt (16), nonce (12), tag (16),
    /// then ciphertext. This is the 52-byte header that Restore reads back. The password must be 8
    /// to 128 characters.
    /// </summary>
    public void Backup(string target,string password)
    {
        Need("admin","accountant");
        if(password.Length<8 ||password.Length>128) throw new BusinessException("كلمة مرور النسخة يجب أن تكون من 8 إلى 128 حرفًا.");
        if(File.Exists(target)) throw new BusinessException("اختر اسم ملف جديدًا.");
        // The plain snapshot is placed beside the database under a random name and is always
        // deleted in finally.
        var plain=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(this.Path)!,Guid.NewGuid()+".snapshot");
        try{Snapshot(plain);
            // The 256 MiB limit applies to the uncompressed snapshot, matching the decompression
            // cap in Restore.
            using var ms=new MemoryStream(); using(var brotli=new System.IO.Compression.BrotliStream(ms,System.IO.Compression.CompressionLevel.Optimal,true))using(var f=File.OpenRead(plain)){if(f.Length>256*1024*1024)throw new BusinessException("الملف كبير جدًا للتشفير؛ استخدم لقطة قاعدة البيانات.");f.CopyTo(brotli);}
            var data=ms.ToArray();var salt=System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);var nonce=System.Security.Cryptography.RandomNumberGenerator.GetBytes(12);var tag=new byte[16];var encrypted=new byte[data.Length];
            // PBKDF2-SHA256 with 210,000 iterations and a fresh 16-byte salt gives a 32-byte
            // AES-256 key.
            var key=System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(password,salt,210_000,System.Security.Cryptography.HashAlgorithmName.SHA256,32);
            // BackupMagic is passed as associated data, so altering the header magic makes
            // decryption fail. Key and plaintext buffers are zeroed even if encryption throws.
            try{using var gcm=new System.Security.Cryptography.AesGcm(key,16);gcm.Encrypt(nonce,data,encrypted,tag,BackupMagic);}
            finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);System.Security.Cryptography.CryptographicOperations.ZeroMemory(data);}
            // CreateNew refuses to overwrite a file that appeared after the earlier existence
            // check. Flush(true) forces the data to disk.
            using(var outp=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None)){outp.Write(BackupMagic);outp.Write(salt);outp.Write(nonce);outp.Write(tag);outp.Write(encrypted);outp.Flush(true);}Audit("encrypted_backup",System.IO.Path.GetFileName(target));
        } finally{File.Delete(plain);}
    }
    /// <summary>
    /// Restores a ".snapshot" file by plain copy, or any other file as an encrypted Backup, into a
    /// temporary file. That file is renamed to target only after it opens successfully.
    /// </summary>
    public static void Restore(string backup,string target,string password="")
    {
        if(File.Exists(target)) throw new BusinessException("الاستعادة تتطلب ملف شركة جديدًا؛ اختر اسمًا آخر.");
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(target))!);
        var temp=target+"."+Guid.NewGuid().ToString("N")+".restoring";
        try {
            if(System.IO.Path.GetExtension(backup).Equals(".snapshot",StringComparison.OrdinalIgnoreCase)) File.Copy(backup,temp,false);
            else {
                // Files under 52 bytes cannot hold the header, so they are rejected before
                // reading.
                if(new FileInfo(backup).Length>256*1024*1024L||new FileInfo(backup).Length<52)throw new BusinessException("ملف النسخة الاحتياطية غير صالح.");
                var encrypted=File.ReadAllBytes(backup);
                if(!encrypted.AsSpan(0,8).SequenceEqual(BackupMagic))throw new BusinessException("ملف النسخة الاحتياطية غير صالح.");
                // Ciphertext length equals plaintext length in AES-GCM, so the buffer is the file
                // size minus the 52-byte header.
                var data=new byte[encrypted.Length-52];
                var key=System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(password.AsSpan(),encrypted.AsSpan(8,16),210_000,System.Security.Cryptography.HashAlgorithmName.SHA256,32);
                // Offsets follow the header layout: salt 8..24, nonce 24..36, tag 36..52,
                // ciphertext from 52. A wrong password and a tampered file both fail the tag check
                // and surface as the same error.
                try{using var gcm=new System.Security.Cryptography.AesGcm(key,16);gcm.Decrypt(encrypted.AsSpan(24,12),encrypted.AsSpan(52),encrypted.AsSpan(36,16),data,BackupMagic);}
                catch(System.Security.Cryptography.CryptographicException){throw new BusinessException("كلمة مرور النسخة غير صحيحة أو الملف تالف.");}
                finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);}
                try {
                    using var source=new MemoryStream(data);using var brotli=new System.IO.Compression.BrotliStream(source,System.IO.Compression.CompressionMode.Decompress);using var output=new FileStream(temp,FileMode.CreateNew);
                    var buffer=new byte[81920];long total=0;int read;
                    // Decompressed output is counted while streaming, so a small input that
                    // expands past 256 MiB is stopped partway.
                    while((read=brotli.Read(buffer))>0){total+=read;if(total>256*1024*1024)throw new BusinessException("حجم النسخة يتجاوز الحد المسموح.");output.Write(buffer,0,read);}
                    output.Flush(true);
                } finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(data);}
            }
            // Opening the restored copy once makes an unusable file throw here. In that case the
            // finally removes it and target is never created.
            using(Open(temp)){}
            File.Move(temp,target,false);
        } finally {
            // WAL and shared-memory side files left by that open are removed along with the temp
            // database.
            if(File.Exists(temp))File.Delete(temp);if(File.Exists(temp+"-wal"))File.Delete(temp+"-wal");if(File.Exists(temp+"-shm"))File.Delete(temp+"-shm");
        }
    }

    public string SuggestProductBarcode()
    {
        Need("admin","accountant");
        // Tries up to 20 random all-digit candidates starting with "2", returning the first one
        // absent from product_barcodes.
        for(int attempt=0;attempt<20;attempt++){var candidate="2"+string.Concat(Enumerable.Range(0,DatabaseSchemaVersion).Select(_=>System.Security.Cryptography.RandomNumberGenerator.GetInt32(10).ToString(CultureInfo.InvariantCulture)));if(ScalarLong("SELECT COUNT(*) FROM product_barcodes WHERE barcode=$b",("b",candidate))==0)return candidate;}
        throw new BusinessException("Could not generate an unused barcode. Try again.");
    }

    /// <summary>
    /// The barcode defaults to the product's own barcode and must be one already saved on the
    /// product, compared ordinally. The price text uses as many decimals as the currency's minor
    /// digits, formatted with invariant culture.
    /// </summary>
    public BarcodeLabelPlan ProductBarcodeLabel(long productId, string barcode, BarcodeLabelOptions options)
    {
        Need("admin","accountant");
        var product=ProductById(productId);
        if(!product.Active)throw new BusinessException("Activate this product before printing sale labels.");
        barcode??=product.Barcode;
        if(!Barcodes(productId).Contains(barcode,StringComparer.Ordinal))throw new BusinessException("Save this barcode on the selected product before printing labels.");
        var digits=CurrencyCatalog.Get(Currency).MinorDigits;
        var price=Money.Major(product.Price,Currency).ToString("N"+digits.ToString(CultureInfo.InvariantCulture),CultureInfo.InvariantCulture)+" "+Currency;
        return BarcodeLabels.Create(productId,product.Name,barcode,price,options);
    }

    /// <summary>
    /// Fills line_analytics for every document line in pages of 2000, using the last seen id as the
    /// cursor so each page starts after the previous one.
    /// </summary>
    void BackfillAnalytics()
    {
        long after=0; while(true){
            var rows=Table("SELECT l.*,p.category,p.kind FROM document_lines l JOIN products p ON p.id=l.product_id WHERE l.id>$after ORDER BY l.id LIMIT 2000",("after",after));
            if(rows.Rows.Count==0)break;
            foreach(DataRow r in rows.Rows){
                after=(long)r["id"];
                var factor=decimal.Parse((string)r["unit_factor"],CultureInfo.InvariantCulture);
                // qty is stored in thousandths and divided by the unit factor. Example: unit_price
                // 500, qty 2000, factor 1 gives 1000; with net 900 the discount is 100. A negative
                // difference is stored as 0.
                var discount=Math.Max(0,Money.Round((long)r["unit_price"]*(decimal)(long)r["qty"]/1000/factor)-(long)r["net"]);
                // Cost counts as known when it is positive or the product is a service.
                Execute("INSERT INTO line_analytics VALUES($l,$c,$k,$d,$known)",("l",r["id"]),("c",r["category"]),("k",r["kind"]),("d",discount),("known",(long)r["cost"]>0||(string)r["kind"]=="service"?1:0));
            }
        }
    }
    /// <summary>
    /// Both dates must be yyyy-MM-dd, in order, and no later than today.
    /// </summary>
    static (DateOnly From,DateOnly To) InsightRange(string from,string to){
        if(!DateOnly.TryParseExact(from,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var f)
           || !DateOnly.TryParseExact(to,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var t)
           || f>t || t>DateOnly.FromDateTime(DateTime.Today)) throw new BusinessException("اختر فترة صحيحة تنتهي اليوم أو قبله.");
        return (f,t);
    }
    /// <summary>
    /// Reports invoice profit as of a date, defaulting to today; the date must fall between the
    /// invoice date and today. Totals come from posted sale and return journals, and line figures
    /// come from sales net of returns dated up to that date.
    /// </summary>
    public InvoiceProfit InvoiceProfitability(long id,string through=null){
        Need("admin","accountant"); var d=GetDocument(id);
        if(d.Kind!="sale")throw new BusinessException("الربحية تخص فواتير البيع.");
        through??=Today; InsightRange(d.Date,through);
        // Revenue is the credit minus debit on account 4000 and cost is the debit minus credit on
        // 5000, so returns posted against the document reduce both.
        var total=Table(@"SELECT COALESCE(SUM(CASE WHEN l.account='4000' THEN l.credit-l.debit ELSE 0 END),0) revenue,COALESCE(SUM(CASE WHEN l.account='5000' THEN l.debit-l.credit ELSE 0 END),0) cost FROM journals j JOIN journal_lines l ON l.journal_id=j.id WHERE j.document_id=$id AND j.source IN('sale','return') AND j.posted=1 AND j.date<=$t",("id",id),("t",through)).Rows[0];
        // A return with no per-line analytics cannot be split across lines, so line profit is left
        // empty and each line is marked with a note instead.
        var unlinked=ScalarLong("SELECT COUNT(*) FROM returns r WHERE r.document_id=$id AND r.date<=$t AND NOT EXISTS(SELECT 1 FROM return_line_analytics x WHERE x.return_id=r.id)",("id",id),("t",through))>0;
        var lines=Table(@"SELECT l.id AS 'الرقم',l.name AS 'الصنف',l.unit_name AS 'الوحدة',l.qty/1000.0/CAST(l.unit_factor AS REAL) AS 'الكمية',l.unit_price AS 'سعر البيع',l.cost AS 'التكلفة الأصلية',l.net-COALESCE((SELECT SUM(x.net) FROM return_line_analytics x JOIN returns r ON r.id=x.return_id WHERE x.line_id=l.id AND r.date<=$t),0) AS 'صافي المبيعات',l.cost-COALESCE((SELECT SUM(x.cost) FROM return_line_analytics x JOIN returns r ON r.id=x.return_id WHERE x.line_id=l.id AND r.date<=$t),0) AS 'تكلفة المبيعات',a.cost_known AS known FROM document_lines l JOIN line_analytics a ON a.line_id=l.id WHERE l.document_id=$id ORDER BY l.id",("id",id),("t",through));
        lines.Columns.Add("مجمل الربح",typeof(long));lines.Columns.Add("الهامش %",typeof(decimal));lines.Columns.Add("ملاحظة التكلفة");
        foreach(DataRow r in lines.Rows){
            if(!unlinked){
                var rev=(long)r["صافي المبيعات"];var cost=(long)r["تكلفة المبيعات"];
                // Margin is profit over net revenue, rounded to 2 places. Example: revenue 1000
                // and cost 600 give 40.00. Zero revenue yields 0 rather than dividing by zero.
                r["مجمل الربح"]=rev-cost;r["الهامش %"]=rev==0?0m:Math.Round(100m*(rev-cost)/rev,2);
            }
            r["ملاحظة التكلفة"]=unlinked?"توزيع مرتجعات قديمة غير محفوظ":(long)r["known"]==0?"تكلفة مفقودة / صفرية — الربح تقديري":"محفوظة تاريخيًا";
        }
        // The known flag only drives the note text and is dropped before the table is returned.
        lines.Columns.Remove("known");
        return new InvoiceProfit((long)total["revenue"],(long)total["cost"],unlinked,lines);
    }
}
