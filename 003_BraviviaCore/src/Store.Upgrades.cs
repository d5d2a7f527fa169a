using Microsoft.Data.Sqlite;
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;

namespace Bravivia.Core;

public sealed partial class Store : IDisposable
{
    /// <summary>
    /// When create is true the file may be made new and the integrity and upgrade checks are
    /// skipped; when false the file must already exist and pass them all.
    /// </summary>
    private Store(string path, bool create)
    {
        // Stored as a full path because the backup folder and snapshot name are derived from its
        // directory and file name.
        Path = System.IO.Path.GetFullPath(path);
        // Without create the mode is ReadWrite, so a missing file makes Open fail instead of
        // creating an empty database. Pooling is off so disposing the connection releases the
        // file; DefaultTimeout is the command timeout in seconds.
        Microsoft.Data.Sqlite.SqliteConnectionStringBuilder connectionString = new() { DataSource = Path, Mode = create ? Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate : Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite, Pooling = false, DefaultTimeout = 10 };
        // The field is cast back to SqliteConnection below for CreateFunction and BackupDatabase,
        // which shows it is declared as a more general connection type.
        _db = new SqliteConnection(connectionString.ToString());
        // Any failure from here on, including a rejected or failed upgrade, disposes the
        // connection before rethrowing, so the caller never gets a half-opened store.
        try
        {
            // Registers a zero-argument SQL function that returns the current _deletingInvoiceId.
            // It is registered right after Open because the delete triggers created in the 9 -> 10
            // step call it, and SQLite functions exist only on the connection that registered
            // them.
            _db.Open(); ((SqliteConnection)_db).CreateFunction("bravivia_deleting_invoice", () => _deletingInvoiceId);
            Execute("PRAGMA foreign_keys=ON; PRAGMA busy_timeout=10000;"); if (!create) { long currentVersion = ScalarLong("PRAGMA user_version"); if (ScalarLong("PRAGMA application_id") != Schema.AppId || currentVersion < 1 || currentVersion > DatabaseSchemaVersion) throw new BusinessException("ملف الشركة غير متوافق مع هذا الإصدار."); if (Convert.ToString(Scalar("PRAGMA quick_check")) != "ok" || Table("PRAGMA foreign_key_check").Rows.Count > 0) throw new BusinessException("قاعدة البيانات تالفة؛ اختر نسخة احتياطية سليمة."); if (currentVersion < DatabaseSchemaVersion) { string backupDirectory = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path)!, "Backups"); Directory.CreateDirectory(backupDirectory); using (SqliteConnection preUpgrade = new(new SqliteConnectionStringBuilder { DataSource = System.IO.Path.Combine(backupDirectory, System.IO.Path.GetFileNameWithoutExtension(Path) + "-before-v" + DatabaseSchemaVersion + "-" + Guid.NewGuid().ToString("N") + ".snapshot"), Pooling = false }.ToString())) { preUpgrade.Open(); ((SqliteConnection)_db).BackupDatabase(preUpgrade); } Execute("PRAGMA foreign_keys=OFF"); try { this.Atomic(() =>
        {
            // Version 1 -> 2 adds a nullable pin column to users; existing users get NULL.
            if (ScalarLong("PRAGMA user_version") == 1)
            {
                Execute("ALTER TABLE users ADD COLUMN pin TEXT; PRAGMA user_version=2");
                Audit("schema_migrated", "1 -> 2");
            }
            // Version 2 -> 3 introduces product kinds and recipes.
            if (ScalarLong("PRAGMA user_version") == 2)
            {
                // recipe_components forbids a product listing itself and needs a positive
                // quantity. sale_consumptions is seeded with one row per existing sale line, using
                // the line's own product, quantity and cost. The immutability triggers are created
                // after that seed insert. INSERT OR IGNORE leaves any existing theme setting
                // untouched.
                Execute("ALTER TABLE products ADD COLUMN kind TEXT NOT NULL DEFAULT 'stock' CHECK(kind IN('stock','recipe'));" +
                    "ALTER TABLE document_lines ADD COLUMN is_recipe INTEGER NOT NULL DEFAULT 0 CHECK(is_recipe IN(0,1));" +
                    "CREATE TABLE recipe_components(product_id INTEGER NOT NULL REFERENCES products(id),ingredient_id INTEGER NOT NULL REFERENCES products(id),qty INTEGER NOT NULL CHECK(qty>0),PRIMARY KEY(product_id,ingredient_id),CHECK(product_id<>ingredient_id));" +
                    "CREATE TABLE user_preferences(user_id INTEGER NOT NULL REFERENCES users(id),key TEXT NOT NULL,value TEXT NOT NULL,PRIMARY KEY(user_id,key));" +
                    "CREATE TABLE sale_consumptions(id INTEGER PRIMARY KEY,line_id INTEGER NOT NULL REFERENCES document_lines(id),product_id INTEGER NOT NULL REFERENCES products(id),qty INTEGER NOT NULL CHECK(qty>0),cost INTEGER NOT NULL CHECK(cost>=0),UNIQUE(line_id,product_id));" +
                    "INSERT INTO sale_consumptions(line_id,product_id,qty,cost) SELECT l.id,l.product_id,l.qty,l.cost FROM document_lines l JOIN documents d ON d.id=l.document_id WHERE d.kind='sale';" +
                    "CREATE TRIGGER immutable_consumption_update BEFORE UPDATE ON sale_consumptions BEGIN SELECT RAISE(ABORT,'sale consumption is immutable'); END;" +
                    "CREATE TRIGGER immutable_consumption_delete BEFORE DELETE ON sale_consumptions BEGIN SELECT RAISE(ABORT,'sale consumption is immutable'); END;" +
                    "INSERT OR IGNORE INTO settings VALUES('theme','blue');");
                // The version is bumped only after the whole batch above has run, so a throw in
                // the batch leaves the check at 2 unsatisfied for later blocks.
                Execute("PRAGMA user_version=3");
                Audit("schema_migrated", "2 -> 3");
            }
            // Version 3 -> 4 rebuilds products, because SQLite cannot add CHECK constraints or
            // change a table's columns in place.
            if (ScalarLong("PRAGMA user_version") == 3)
            {
                // The new table adds last_cost and a rule that value has the same sign as stock.
                // For example, stock 5 with value 0 is accepted, but stock -2 with value 10 fails
                // the insert. last_cost is not copied, so every row starts at '0'. The
                // allow_negative_stock setting is added only if absent.
                Execute("CREATE TABLE products_v4(id INTEGER PRIMARY KEY,name TEXT NOT NULL,barcode TEXT UNIQUE,category TEXT NOT NULL DEFAULT '',unit TEXT NOT NULL DEFAULT 'قطعة',price INTEGER NOT NULL CHECK(price>=0),stock INTEGER NOT NULL DEFAULT 0 CHECK(stock BETWEEN -9000000000000 AND 9000000000000),value INTEGER NOT NULL DEFAULT 0 CHECK(value BETWEEN -9000000000000 AND 9000000000000),minimum INTEGER NOT NULL DEFAULT 0 CHECK(minimum>=0),active INTEGER NOT NULL DEFAULT 1 CHECK(active IN (0,1)),kind TEXT NOT NULL DEFAULT 'stock' CHECK(kind IN('stock','recipe')),last_cost TEXT NOT NULL DEFAULT '0',CHECK((stock>0 AND value>=0) OR (stock<0 AND value<=0) OR (stock=0 AND value=0)));" +
                    "INSERT INTO products_v4(id,name,barcode,category,unit,price,stock,value,minimum,active,kind) SELECT id,name,barcode,category,unit,price,stock,value,minimum,active,kind FROM products;" +
                    "DROP TABLE products;ALTER TABLE products_v4 RENAME TO products;INSERT OR IGNORE INTO settings VALUES('allow_negative_stock','0');");
                // Runs after the rename, so it sees the rebuilt products table with last_cost
                // present.
                BackfillProductCosts();
                // Set only after BackfillProductCosts returns.
                Execute("PRAGMA user_version=4"); Audit("schema_migrated", "3 -> 4");
            }
            // Version 4 -> 5 adds warehouses, units, extra barcodes, price lists, lots, counts and
            // transfers. Everything existing is attached to warehouse 1.
            if (ScalarLong("PRAGMA user_version") == 4)
            {
                // Warehouse 1 and price list 1 are inserted with fixed ids because the new
                // warehouse_id columns default to 1. SQLite only lets ADD COLUMN carry a
                // REFERENCES clause with a non-NULL default when foreign keys are off. Each
                // stock-kind product gets one lot in warehouse 1 with an empty code and qty equal
                // to its current stock. Each existing barcode becomes that product's primary entry
                // in product_barcodes. Movements are rebuilt to gain warehouse_id: their triggers
                // are dropped first, and the index and immutability triggers are recreated on the
                // new table. Lines and recipe components take unit_name from the product's base
                // unit, with unit_factor defaulting to '1'.
                Execute("CREATE TABLE warehouses(id INTEGER PRIMARY KEY,name TEXT NOT NULL COLLATE NOCASE UNIQUE,active INTEGER NOT NULL DEFAULT 1 CHECK(active IN(0,1)));INSERT INTO warehouses VALUES(1,'المستودع الرئيسي',1);" +
                    "CREATE TABLE product_units(product_id INTEGER NOT NULL REFERENCES products(id),name TEXT NOT NULL COLLATE NOCASE,factor TEXT NOT NULL,purchase_default INTEGER NOT NULL DEFAULT 0,sale_default INTEGER NOT NULL DEFAULT 0,PRIMARY KEY(product_id,name));" +
                    "CREATE TABLE product_barcodes(barcode TEXT PRIMARY KEY,product_id INTEGER NOT NULL REFERENCES products(id),is_primary INTEGER NOT NULL DEFAULT 0 CHECK(is_primary IN(0,1)));INSERT INTO product_barcodes SELECT barcode,id,1 FROM products WHERE barcode IS NOT NULL;" +
                    "CREATE TABLE price_lists(id INTEGER PRIMARY KEY,name TEXT NOT NULL COLLATE NOCASE UNIQUE,active INTEGER NOT NULL DEFAULT 1 CHECK(active IN(0,1)));INSERT INTO price_lists VALUES(1,'السعر الأساسي',1);" +
                    "CREATE TABLE product_prices(product_id INTEGER NOT NULL,unit TEXT NOT NULL COLLATE NOCASE,list_id INTEGER NOT NULL REFERENCES price_lists(id),price INTEGER NOT NULL CHECK(price>=0),PRIMARY KEY(product_id,unit,list_id),FOREIGN KEY(product_id,unit) REFERENCES product_units(product_id,name));" +
                    "CREATE TABLE stock_lots(id INTEGER PRIMARY KEY,product_id INTEGER NOT NULL REFERENCES products(id),warehouse_id INTEGER NOT NULL REFERENCES warehouses(id),code TEXT NOT NULL DEFAULT '',expiry TEXT,qty INTEGER NOT NULL DEFAULT 0 CHECK(qty BETWEEN -9000000000000 AND 9000000000000),UNIQUE(product_id,warehouse_id,code));" +
                    "INSERT INTO stock_lots(product_id,warehouse_id,qty) SELECT id,1,stock FROM products WHERE kind='stock';" +
                    "ALTER TABLE documents ADD COLUMN warehouse_id INTEGER NOT NULL DEFAULT 1 REFERENCES warehouses(id);ALTER TABLE document_lines ADD COLUMN unit_name TEXT NOT NULL DEFAULT '';ALTER TABLE document_lines ADD COLUMN unit_factor TEXT NOT NULL DEFAULT '1';ALTER TABLE document_lines ADD COLUMN lot_code TEXT;ALTER TABLE document_lines ADD COLUMN expiry TEXT;" +
                    "UPDATE document_lines SET unit_name=(SELECT unit FROM products WHERE id=product_id);" +
                    "DROP TRIGGER IF EXISTS immutable_movement_update;DROP TRIGGER IF EXISTS immutable_movement_delete;CREATE TABLE movements_v5(id INTEGER PRIMARY KEY,product_id INTEGER NOT NULL REFERENCES products(id),document_id INTEGER REFERENCES documents(id),journal_id INTEGER REFERENCES journals(id),qty INTEGER NOT NULL,value INTEGER NOT NULL,date TEXT NOT NULL,reason TEXT NOT NULL,warehouse_id INTEGER NOT NULL DEFAULT 1 REFERENCES warehouses(id));INSERT INTO movements_v5(id,product_id,document_id,journal_id,qty,value,date,reason) SELECT id,product_id,document_id,journal_id,qty,value,date,reason FROM movements;DROP TABLE movements;ALTER TABLE movements_v5 RENAME TO movements;CREATE INDEX ix_movements_product ON movements(product_id,date);CREATE TRIGGER immutable_movement_update BEFORE UPDATE ON movements BEGIN SELECT RAISE(ABORT,'movement is immutable'); END;CREATE TRIGGER immutable_movement_delete BEFORE DELETE ON movements BEGIN SELECT RAISE(ABORT,'movement is immutable'); END;" +
                    "ALTER TABLE held_sales ADD COLUMN warehouse_id INTEGER NOT NULL DEFAULT 1 REFERENCES warehouses(id);" +
                    "ALTER TABLE recipe_components ADD COLUMN unit_name TEXT NOT NULL DEFAULT '';ALTER TABLE recipe_components ADD COLUMN unit_factor TEXT NOT NULL DEFAULT '1';UPDATE recipe_components SET unit_name=(SELECT unit FROM products WHERE id=ingredient_id);" +
                    "CREATE TABLE stock_lot_movements(id INTEGER PRIMARY KEY,movement_id INTEGER NOT NULL REFERENCES movements(id),lot_id INTEGER NOT NULL REFERENCES stock_lots(id),line_id INTEGER REFERENCES document_lines(id),qty INTEGER NOT NULL);" +
                    "CREATE INDEX ix_lots_available ON stock_lots(product_id,warehouse_id,expiry);CREATE INDEX ix_lot_moves_line ON stock_lot_movements(line_id);CREATE TRIGGER immutable_lot_move_update BEFORE UPDATE ON stock_lot_movements BEGIN SELECT RAISE(ABORT,'lot movement is immutable'); END;CREATE TRIGGER immutable_lot_move_delete BEFORE DELETE ON stock_lot_movements BEGIN SELECT RAISE(ABORT,'lot movement is immutable'); END;" +
                    "CREATE TABLE stock_counts(id INTEGER PRIMARY KEY,warehouse_id INTEGER NOT NULL REFERENCES warehouses(id),date TEXT NOT NULL,user_id INTEGER NOT NULL REFERENCES users(id),reason TEXT NOT NULL,opening INTEGER NOT NULL DEFAULT 0 CHECK(opening IN(0,1)));" +
                    "CREATE TABLE stock_count_lines(id INTEGER PRIMARY KEY,count_id INTEGER NOT NULL REFERENCES stock_counts(id),lot_id INTEGER NOT NULL REFERENCES stock_lots(id),expected INTEGER NOT NULL,actual INTEGER NOT NULL CHECK(actual>=0),cost TEXT NOT NULL);" +
                    "CREATE TRIGGER immutable_count_line_update BEFORE UPDATE ON stock_count_lines BEGIN SELECT RAISE(ABORT,'stock count is immutable'); END;CREATE TRIGGER immutable_count_line_delete BEFORE DELETE ON stock_count_lines BEGIN SELECT RAISE(ABORT,'stock count is immutable'); END;" +
                    "CREATE TABLE stock_transfers(id INTEGER PRIMARY KEY,source_id INTEGER NOT NULL REFERENCES warehouses(id),destination_id INTEGER NOT NULL REFERENCES warehouses(id),date TEXT NOT NULL,user_id INTEGER NOT NULL REFERENCES users(id),reason TEXT NOT NULL,CHECK(source_id<>destination_id));");
                // Reads every product's id and base unit. The casts assume the id column comes
                // back as long and unit as a non-null string, which the NOT NULL column
                // guarantees.
                foreach (DataRow row in Table("SELECT id,unit FROM products").Rows)
                    EnsureUnits((long)row["id"], (string)row["unit"]);
                // Bumped after the unit rows exist, since product_prices references product_units
                // by (product_id, name).
                Execute("PRAGMA user_version=5"); Audit("schema_migrated", "4 -> 5");
            }
            // Version 5 -> 6 rebuilds products again to allow the 'service' kind.
            if (ScalarLong("PRAGMA user_version") == 5)
            {
                // The added CHECK means a service product must hold stock 0, value 0, minimum 0
                // and last_cost '0'. This time last_cost is copied, so values set in the 3 -> 4
                // step survive the rebuild.
                Execute("CREATE TABLE products_v6(id INTEGER PRIMARY KEY,name TEXT NOT NULL,barcode TEXT UNIQUE,category TEXT NOT NULL DEFAULT '',unit TEXT NOT NULL DEFAULT 'قطعة',price INTEGER NOT NULL CHECK(price>=0),stock INTEGER NOT NULL DEFAULT 0 CHECK(stock BETWEEN -9000000000000 AND 9000000000000),value INTEGER NOT NULL DEFAULT 0 CHECK(value BETWEEN -9000000000000 AND 9000000000000),minimum INTEGER NOT NULL DEFAULT 0 CHECK(minimum>=0),active INTEGER NOT NULL DEFAULT 1 CHECK(active IN (0,1)),kind TEXT NOT NULL DEFAULT 'stock' CHECK(kind IN('stock','recipe','service')),last_cost TEXT NOT NULL DEFAULT '0',CHECK((stock>0 AND value>=0) OR (stock<0 AND value<=0) OR (stock=0 AND value=0)),CHECK(kind<>'service' OR (stock=0 AND value=0 AND minimum=0 AND last_cost='0')));" +
                    "INSERT INTO products_v6(id,name,barcode,category,unit,price,stock,value,minimum,active,kind,last_cost) SELECT id,name,barcode,category,unit,price,stock,value,minimum,active,kind,last_cost FROM products;" +
                    "DROP TABLE products;ALTER TABLE products_v6 RENAME TO products;");
                // Nothing in this step needs a backfill, so the version moves straight on.
                Execute("PRAGMA user_version=6"); Audit("schema_migrated", "5 -> 6");
            }
            // Version 6 -> 7 adds fixed assets, depreciation and per-line sales and return
            // analytics.
            if (ScalarLong("PRAGMA user_version") == 6)
            {
                // residual must be at least 0 and below cost, and life_months lies from 1 to 1200.
                // The update trigger on fixed_assets covers only the basis columns, so name,
                // category, active and note can still change. Depreciation allows one row per
                // asset and period. The analytics tables and depreciation rows cannot be updated
                // or deleted. The new indexes speed up date- and document-based lookups.
                Execute("CREATE TABLE fixed_assets(id INTEGER PRIMARY KEY,name TEXT NOT NULL,category TEXT NOT NULL DEFAULT '',cost INTEGER NOT NULL CHECK(cost>0),purchased TEXT NOT NULL,life_months INTEGER NOT NULL CHECK(life_months BETWEEN 1 AND 1200),method TEXT NOT NULL CHECK(method IN('straight','declining')),residual INTEGER NOT NULL DEFAULT 0 CHECK(residual>=0 AND residual<cost),acquisition_journal INTEGER NOT NULL REFERENCES journals(id),active INTEGER NOT NULL DEFAULT 1 CHECK(active IN(0,1)),note TEXT NOT NULL DEFAULT '');" +
                    "CREATE TABLE asset_depreciation(id INTEGER PRIMARY KEY,asset_id INTEGER NOT NULL REFERENCES fixed_assets(id),period INTEGER NOT NULL CHECK(period>0),due TEXT NOT NULL,amount INTEGER NOT NULL CHECK(amount>0),journal_id INTEGER NOT NULL REFERENCES journals(id),UNIQUE(asset_id,period));" +
                    "CREATE TRIGGER immutable_asset_cost BEFORE UPDATE OF cost,purchased,life_months,method,residual,acquisition_journal ON fixed_assets BEGIN SELECT RAISE(ABORT,'asset basis is immutable'); END;CREATE TRIGGER immutable_asset_delete BEFORE DELETE ON fixed_assets BEGIN SELECT RAISE(ABORT,'asset history is immutable'); END;" +
                    "CREATE TRIGGER immutable_depreciation_update BEFORE UPDATE ON asset_depreciation BEGIN SELECT RAISE(ABORT,'depreciation is immutable'); END;CREATE TRIGGER immutable_depreciation_delete BEFORE DELETE ON asset_depreciation BEGIN SELECT RAISE(ABORT,'depreciation is immutable'); END;" +
                    "CREATE TABLE line_analytics(line_id INTEGER PRIMARY KEY REFERENCES document_lines(id),category TEXT NOT NULL,kind TEXT NOT NULL,discount INTEGER NOT NULL CHECK(discount>=0),cost_known INTEGER NOT NULL CHECK(cost_known IN(0,1)));" +
                    "CREATE TABLE return_line_analytics(return_id INTEGER NOT NULL REFERENCES returns(id),line_id INTEGER NOT NULL REFERENCES document_lines(id),qty INTEGER NOT NULL CHECK(qty>0),net INTEGER NOT NULL CHECK(net>=0),tax INTEGER NOT NULL CHECK(tax>=0),cost INTEGER NOT NULL CHECK(cost>=0),PRIMARY KEY(return_id,line_id));" +
                    "CREATE TRIGGER immutable_line_analytics_update BEFORE UPDATE ON line_analytics BEGIN SELECT RAISE(ABORT,'sale analytics is immutable'); END;CREATE TRIGGER immutable_line_analytics_delete BEFORE DELETE ON line_analytics BEGIN SELECT RAISE(ABORT,'sale analytics is immutable'); END;" +
                    "CREATE TRIGGER immutable_return_analytics_update BEFORE UPDATE ON return_line_analytics BEGIN SELECT RAISE(ABORT,'return analytics is immutable'); END;CREATE TRIGGER immutable_return_analytics_delete BEFORE DELETE ON return_line_analytics BEGIN SELECT RAISE(ABORT,'return analytics is immutable'); END;" +
                    "CREATE INDEX ix_returns_date ON returns(date,document_id);CREATE INDEX ix_payments_document_date ON payments(document_id,date);CREATE INDEX ix_journals_date_source ON journals(date,source,document_id);CREATE INDEX ix_lines_product ON document_lines(product_id,document_id);");
                // EnsureAssetAccounts and BackfillAnalytics run after the tables they may write to
                // exist and before the version is set to 7.
                EnsureAssetAccounts(); BackfillAnalytics(); Execute("PRAGMA user_version=7"); Audit("schema_migrated", "6 -> 7");
            }
            // Version 7 -> 8 marks payments that are change given back.
            if (ScalarLong("PRAGMA user_version") == 7)
            {
                // Every existing payment gets is_change 0.
                Execute("ALTER TABLE payments ADD COLUMN is_change INTEGER NOT NULL DEFAULT 0 CHECK(is_change IN(0,1));");
                Execute("PRAGMA user_version=8"); Audit("schema_migrated", "7 -> 8");
            }
            // Version 8 -> 9 adds soft deletion to documents and rebuilds returns.
            if (ScalarLong("PRAGMA user_version") == 8)
            {
                // deleted_at is NULL for every existing document. SELECT * copies returns by
                // column position, so the old table must have exactly these six columns in this
                // order. ix_returns_date is recreated because dropping the old table dropped the
                // index made in the 6 -> 7 step.
                Execute("ALTER TABLE documents ADD COLUMN deleted_at TEXT;" +
                    "CREATE TABLE returns_v9(id INTEGER PRIMARY KEY,document_id INTEGER NOT NULL REFERENCES documents(id),journal_id INTEGER REFERENCES journals(id),date TEXT NOT NULL,total INTEGER NOT NULL CHECK(total>=0),reason TEXT NOT NULL);" +
                    "INSERT INTO returns_v9 SELECT * FROM returns;DROP TABLE returns;ALTER TABLE returns_v9 RENAME TO returns;CREATE INDEX ix_returns_date ON returns(date,document_id);");
                // Nothing here needs a backfill.
                Execute("PRAGMA user_version=9"); Audit("schema_migrated", "8 -> 9");
            }
            // Version 9 -> 10 lets posted records be deleted only as part of deleting their own
            // invoice.
            if (ScalarLong("PRAGMA user_version") == 9)
            {
                // Each checkpoint stores one less than the smallest movement id whose reason is
                // the count prefix followed by that count's id. It is NULL when the count has no
                // such movement. document_high_water records the highest document id so far, or
                // '0' for none, unless the setting already exists. The rewritten triggers let a
                // delete through only when the row's document id equals
                // bravivia_deleting_invoice(). For example, with _deletingInvoiceId 42, deleting a
                // posted journal whose document_id is 42 succeeds, while one with document_id 41
                // aborts. In the journal, journal line, movement and lot-movement triggers,
                // COALESCE makes a NULL document id compare as 0.
                Execute("CREATE TABLE deleted_document_requests(request_key TEXT PRIMARY KEY,deleted_at TEXT NOT NULL);" +
                    "CREATE TABLE stock_count_checkpoints(count_id INTEGER PRIMARY KEY REFERENCES stock_counts(id),movement_id INTEGER);" +
                    "INSERT INTO stock_count_checkpoints SELECT c.id,(SELECT MIN(m.id)-1 FROM movements m WHERE m.reason='جرد #'||c.id) FROM stock_counts c;" +
                    "INSERT OR IGNORE INTO settings(key,value) SELECT 'document_high_water',CAST(COALESCE(MAX(id),0) AS TEXT) FROM documents;" +
                    "DROP TRIGGER immutable_journal_delete;CREATE TRIGGER immutable_journal_delete BEFORE DELETE ON journals WHEN OLD.posted=1 AND COALESCE(OLD.document_id,0)<>bravivia_deleting_invoice() BEGIN SELECT RAISE(ABORT,'posted journal is immutable'); END;" +
                    "DROP TRIGGER immutable_line_delete;CREATE TRIGGER immutable_line_delete BEFORE DELETE ON journal_lines WHEN (SELECT posted=1 AND COALESCE(document_id,0)<>bravivia_deleting_invoice() FROM journals WHERE id=OLD.journal_id) BEGIN SELECT RAISE(ABORT,'posted journal is immutable'); END;" +
                    "DROP TRIGGER immutable_movement_delete;CREATE TRIGGER immutable_movement_delete BEFORE DELETE ON movements WHEN COALESCE(OLD.document_id,0)<>bravivia_deleting_invoice() BEGIN SELECT RAISE(ABORT,'movement is immutable'); END;" +
                    "DROP TRIGGER immutable_consumption_delete;CREATE TRIGGER immutable_consumption_delete BEFORE DELETE ON sale_consumptions WHEN (SELECT document_id FROM document_lines WHERE id=OLD.line_id)<>bravivia_deleting_invoice() BEGIN SELECT RAISE(ABORT,'sale consumption is immutable'); END;" +
                    "DROP TRIGGER immutable_line_analytics_delete;CREATE TRIGGER immutable_line_analytics_delete BEFORE DELETE ON line_analytics WHEN (SELECT document_id FROM document_lines WHERE id=OLD.line_id)<>bravivia_deleting_invoice() BEGIN SELECT RAISE(ABORT,'sale analytics is immutable'); END;" +
                    "DROP TRIGGER immutable_return_analytics_delete;CREATE TRIGGER immutable_return_analytics_delete BEFORE DELETE ON return_line_analytics WHEN (SELECT document_id FROM returns WHERE id=OLD.return_id)<>bravivia_deleting_invoice() BEGIN SELECT RAISE(ABORT,'return analytics is immutable'); END;" +
                    "DROP TRIGGER immutable_lot_move_delete;CREATE TRIGGER immutable_lot_move_delete BEFORE DELETE ON stock_lot_movements WHEN (SELECT COALESCE(document_id,0) FROM movements WHERE id=OLD.movement_id)<>bravivia_deleting_invoice() BEGIN SELECT RAISE(ABORT,'lot movement is immutable'); END;");
                // Set after all triggers are replaced in the single batch above.
                Execute("PRAGMA user_version=10"); Audit("schema_migrated", "9 -> 10");
            }
            // Version 10 -> 11 rebuilds products once more to allow the 'raw' kind.
            if (ScalarLong("PRAGMA user_version") == 10)
            {
                // Same columns and constraints as the 5 -> 6 table apart from the widened kind
                // list, and all columns, including last_cost, are copied.
                Execute("CREATE TABLE products_v11(id INTEGER PRIMARY KEY,name TEXT NOT NULL,barcode TEXT UNIQUE,category TEXT NOT NULL DEFAULT '',unit TEXT NOT NULL DEFAULT 'قطعة',price INTEGER NOT NULL CHECK(price>=0),stock INTEGER NOT NULL DEFAULT 0 CHECK(stock BETWEEN -9000000000000 AND 9000000000000),value INTEGER NOT NULL DEFAULT 0 CHECK(value BETWEEN -9000000000000 AND 9000000000000),minimum INTEGER NOT NULL DEFAULT 0 CHECK(minimum>=0),active INTEGER NOT NULL DEFAULT 1 CHECK(active IN (0,1)),kind TEXT NOT NULL DEFAULT 'stock' CHECK(kind IN('stock','recipe','service','raw')),last_cost TEXT NOT NULL DEFAULT '0',CHECK((stock>0 AND value>=0) OR (stock<0 AND value<=0) OR (stock=0 AND value=0)),CHECK(kind<>'service' OR (stock=0 AND value=0 AND minimum=0 AND last_cost='0')));" +
                    "INSERT INTO products_v11(id,name,barcode,category,unit,price,stock,value,minimum,active,kind,last_cost) SELECT id,name,barcode,category,unit,price,stock,value,minimum,active,kind,last_cost FROM products;DROP TABLE products;ALTER TABLE products_v11 RENAME TO products;");
                // No backfill is needed for the new kind.
                Execute("PRAGMA user_version=11"); Audit("schema_migrated", "10 -> 11");
            }
            // Version 11 -> 12 adds multi-currency payments.
            if (ScalarLong("PRAGMA user_version") == 11)
            {
                // currency_rates uses IF NOT EXISTS, so a file that already has it is not
                // rejected. payments is copied with SELECT *, which relies on the old table having
                // these eleven columns in this order. The new table requires a three-letter
                // currency and allows only cash or card. Both indexes are created after the
                // rename, because the old table's indexes were dropped with it.
                Execute("CREATE TABLE IF NOT EXISTS currency_rates(code TEXT PRIMARY KEY,rate TEXT NOT NULL,updated TEXT NOT NULL);" + "CREATE TABLE payments_v12(id INTEGER PRIMARY KEY,document_id INTEGER REFERENCES documents(id),journal_id INTEGER NOT NULL REFERENCES journals(id),shift_id INTEGER REFERENCES shifts(id),method TEXT NOT NULL CHECK(method IN('cash','card')),amount INTEGER NOT NULL,currency TEXT NOT NULL CHECK(length(currency)=3),foreign_amount TEXT NOT NULL,rate TEXT NOT NULL,date TEXT NOT NULL,is_change INTEGER NOT NULL DEFAULT 0 CHECK(is_change IN(0,1)));" + "INSERT INTO payments_v12 SELECT * FROM payments;DROP TABLE payments;ALTER TABLE payments_v12 RENAME TO payments;CREATE INDEX ix_payments_shift ON payments(shift_id);CREATE INDEX ix_payments_document_date ON payments(document_id,date);");
                Execute("PRAGMA user_version=12"); Audit("schema_migrated", "11 -> 12");
            }
            // Version 12 -> 13 gives movements an explicit record order.
            if (ScalarLong("PRAGMA user_version") == 12)
            {
                if (ScalarLong("SELECT COUNT(*) FROM pragma_table_info('movements') WHERE name='record_order'") == 0) Execute("DROP TRIGGER IF EXISTS immutable_movement_update;ALTER TABLE movements ADD COLUMN record_order INTEGER NOT NULL DEFAULT 0;UPDATE movements SET record_order=id;CREATE UNIQUE INDEX ix_movements_record_order ON movements(record_order);CREATE TRIGGER immutable_movement_update BEFORE UPDATE ON movements BEGIN SELECT RAISE(ABORT,'movement is immutable'); END;");
                // The bump runs whether or not the column was added.
                Execute("PRAGMA user_version=13"); Audit("schema_migrated", "12 -> 13");
            }
            // Version 13 -> 14 records opening and actual cash counts per shift.
            if (ScalarLong("PRAGMA user_version") == 13)
            {
                // A shift can have at most one count per stage and currency, and counts cannot be
                // updated or deleted.
                Execute("CREATE TABLE shift_cash_counts(shift_id INTEGER NOT NULL REFERENCES shifts(id),stage TEXT NOT NULL CHECK(stage IN('opening','actual')),currency TEXT NOT NULL CHECK(length(currency)=3),foreign_amount TEXT NOT NULL,rate TEXT NOT NULL,PRIMARY KEY(shift_id,stage,currency));" +
                    "CREATE TRIGGER immutable_shift_cash_update BEFORE UPDATE ON shift_cash_counts BEGIN SELECT RAISE(ABORT,'shift cash count is immutable'); END;" +
                    "CREATE TRIGGER immutable_shift_cash_delete BEFORE DELETE ON shift_cash_counts BEGIN SELECT RAISE(ABORT,'shift cash count is immutable'); END;");
                // No existing data needs converting for this step.
                Execute("PRAGMA user_version=14"); Audit("schema_migrated", "13 -> 14");
            }
            // Version 14 -> 15 adds manual journal entries and per-line currency details.
            if (ScalarLong("PRAGMA user_version") == 14)
            {
                // A manual entry can be edited or deleted only while journal_id is NULL, and the
                // UNIQUE constraint lets each journal back at most one entry. Currency details can
                // be added only to lines of an unposted journal and, once written, cannot be
                // updated or deleted.
                Execute("CREATE TABLE manual_journal_entries(id INTEGER PRIMARY KEY,revision INTEGER NOT NULL CHECK(revision>0),date TEXT NOT NULL,description TEXT NOT NULL,lines_json TEXT NOT NULL,copy_description INTEGER NOT NULL CHECK(copy_description IN(0,1)),user_id INTEGER NOT NULL REFERENCES users(id),updated TEXT NOT NULL,total_debit INTEGER NOT NULL CHECK(total_debit>=0),total_credit INTEGER NOT NULL CHECK(total_credit>=0),journal_id INTEGER UNIQUE REFERENCES journals(id));" +
                    "CREATE TABLE journal_line_details(line_id INTEGER PRIMARY KEY REFERENCES journal_lines(id),currency TEXT NOT NULL CHECK(length(currency)=3),rate TEXT NOT NULL,original_debit TEXT NOT NULL,original_credit TEXT NOT NULL,note TEXT NOT NULL);" +
                    "CREATE TRIGGER immutable_manual_entry_update BEFORE UPDATE ON manual_journal_entries WHEN OLD.journal_id IS NOT NULL BEGIN SELECT RAISE(ABORT,'posted journal entry is immutable'); END;" +
                    "CREATE TRIGGER immutable_manual_entry_delete BEFORE DELETE ON manual_journal_entries WHEN OLD.journal_id IS NOT NULL BEGIN SELECT RAISE(ABORT,'posted journal entry is immutable'); END;" +
                    "CREATE TRIGGER immutable_journal_details_insert BEFORE INSERT ON journal_line_details WHEN (SELECT j.posted FROM journal_lines l JOIN journals j ON j.id=l.journal_id WHERE l.id=NEW.line_id)=1 BEGIN SELECT RAISE(ABORT,'posted journal metadata is immutable'); END;" +
                    "CREATE TRIGGER immutable_journal_details_update BEFORE UPDATE ON journal_line_details BEGIN SELECT RAISE(ABORT,'journal currency metadata is immutable'); END;" +
                    "CREATE TRIGGER immutable_journal_details_delete BEFORE DELETE ON journal_line_details BEGIN SELECT RAISE(ABORT,'journal currency metadata is immutable'); END;");
                Execute("PRAGMA user_version=15"); Audit("schema_migrated", "14 -> 15");
            }
            // Because enforcement was off for the whole upgrade, this check is the only place
            // broken references are caught. Throwing here stops the upgrade inside Atomic, before
            // foreign keys are turned back on.
            if (Table("PRAGMA foreign_key_check").Rows.Count > 0) throw new BusinessException("تعذر ترقية روابط بيانات الشركة.");
            // The value is unused; the lambda returns one only because Atomic takes a
            // value-returning delegate. After the upgrade, WAL journaling with full sync is set
            // and EnsureApplicationSchema runs for every file. EnsureSynchronizationSchema runs
            // only when an existing file is opened.
            return 0;
        }); } finally { Execute("PRAGMA foreign_keys=ON"); } } } Execute("PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;"); EnsureApplicationSchema(); if (!create) EnsureSynchronizationSchema();
        }
        catch { _db.Dispose(); throw; }
    }
}
