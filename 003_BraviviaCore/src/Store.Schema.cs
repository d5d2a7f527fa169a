/*
 * Builds a new company database from nothing and returns it open. Create refuses an existing path,
 * checks its inputs and hashes the password before any file exists, then opens a Store on the
 * path. Inside one Atomic call it runs a fixed series of SQL batches that create tables, indexes
 * and triggers, sets the SQLite header fields, and calls SeedCompany for the accounts, settings
 * and first administrator. The triggers make posting a journal require a balanced set of lines,
 * and make posted journals, the audit log, stock movements and several ledgers refuse later edits.
 * If any step throws, the store is disposed and the new file is deleted, so a failed call leaves
 * no partial company behind.
 */
namespace Bravivia.Core;
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using MySqlConnector;

public sealed partial class Store:IDisposable{
/// Creates a new company file and seeds the administrator.
public static Store Create(string path,string company,string currency,string username,string password){
    // Refusing an existing path means Create never overwrites or merges into another company's
    // data; the caller must pick a path that is not yet in use.
    if(File.Exists(path))throw new BusinessException("الملف موجود؛ اختر اسمًا جديدًا.");
    // These checks run before any directory or file is created, so anything they throw leaves
    // nothing on disk. The currency lookup's return value is discarded.
    Required(company,"اسم الشركة");Required(username,"اسم المستخدم");CurrencyCatalog.Get(currency);
    // The password is hashed here, outside the try block, so a hashing failure needs no cleanup.
    // GetFullPath is applied first so that a bare file name still yields a parent directory;
    // CreateDirectory does nothing when that directory already exists.
    var hash=Passwords.Hash(password);Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
    // From here on the file exists, so every later failure has to go through the catch below,
    // which removes it.
    var s=new Store(path,true);
    // The catch is bare and rethrows with throw, so the caller sees the original exception after
    // cleanup.
    try{
        // Schema creation and seeding run inside a single Atomic call, so the accounts, settings
        // and admin rows are written together with the tables they depend on.
        s.Atomic(()=>{
            // Core tables. A username is unique regardless of letter case. The partial index
            // one_open_shift allows at most one row with closed IS NULL per user, so each user has
            // one open shift at a time. In documents, paid plus returned may not exceed total:
            // with total 100, paid 70 and returned 40 the row is rejected. A journal line carries
            // exactly one nonzero side. balanced_post stops a journal from being posted unless it
            // has at least two lines summing to zero: a debit of 500 against a credit of 500
            // passes, a lone line does not.
            s.Execute("""
CREATE TABLE settings(key TEXT PRIMARY KEY,value TEXT NOT NULL);
CREATE TABLE users(id INTEGER PRIMARY KEY,username TEXT NOT NULL COLLATE NOCASE UNIQUE,name TEXT NOT NULL,password TEXT NOT NULL,pin TEXT,role TEXT NOT NULL CHECK(role IN ('admin','accountant','cashier')),active INTEGER NOT NULL DEFAULT 1 CHECK(active IN (0,1)),failures INTEGER NOT NULL DEFAULT 0,locked_until TEXT);
CREATE TABLE accounts(code TEXT PRIMARY KEY,name TEXT NOT NULL,type TEXT NOT NULL CHECK(type IN ('asset','liability','equity','income','expense')));
CREATE TABLE contacts(id INTEGER PRIMARY KEY,name TEXT NOT NULL,kind TEXT NOT NULL CHECK(kind IN ('customer','supplier')),phone TEXT NOT NULL DEFAULT '',credit_limit INTEGER NOT NULL DEFAULT 0 CHECK(credit_limit>=0));
CREATE TABLE products(id INTEGER PRIMARY KEY,name TEXT NOT NULL,barcode TEXT UNIQUE,category TEXT NOT NULL DEFAULT '',unit TEXT NOT NULL DEFAULT 'قطعة',price INTEGER NOT NULL CHECK(price>=0),stock INTEGER NOT NULL DEFAULT 0 CHECK(stock BETWEEN -9000000000000 AND 9000000000000),value INTEGER NOT NULL DEFAULT 0 CHECK(value BETWEEN -9000000000000 AND 9000000000000),minimum INTEGER NOT NULL DEFAULT 0 CHECK(minimum>=0),active INTEGER NOT NULL DEFAULT 1 CHECK(active IN (0,1)),last_cost TEXT NOT NULL DEFAULT '0',CHECK((stock>0 AND value>=0) OR (stock<0 AND value<=0) OR (stock=0 AND value=0)));
CREATE TABLE shifts(id INTEGER PRIMARY KEY,user_id INTEGER NOT NULL REFERENCES users(id),opened TEXT NOT NULL,closed TEXT,opening INTEGER NOT NULL CHECK(opening>=0),expected INTEGER,actual INTEGER,note TEXT NOT NULL DEFAULT '');
CREATE UNIQUE INDEX one_open_shift ON shifts(user_id) WHERE closed IS NULL;
CREATE TABLE documents(id INTEGER PRIMARY KEY,number TEXT NOT NULL UNIQUE,kind TEXT NOT NULL CHECK(kind IN ('sale','purchase')),date TEXT NOT NULL,contact_id INTEGER REFERENCES contacts(id),user_id INTEGER NOT NULL REFERENCES users(id),shift_id INTEGER REFERENCES shifts(id),net INTEGER NOT NULL CHECK(net>=0),tax INTEGER NOT NULL CHECK(tax>=0),total INTEGER NOT NULL CHECK(total>0),paid INTEGER NOT NULL CHECK(paid>=0),returned INTEGER NOT NULL DEFAULT 0 CHECK(returned>=0),note TEXT NOT NULL DEFAULT '',request_key TEXT NOT NULL UNIQUE,fingerprint TEXT NOT NULL,CHECK(paid+returned<=total));
CREATE TABLE document_lines(id INTEGER PRIMARY KEY,document_id INTEGER NOT NULL REFERENCES documents(id),product_id INTEGER NOT NULL REFERENCES products(id),name TEXT NOT NULL,qty INTEGER NOT NULL CHECK(qty>0),unit_price INTEGER NOT NULL CHECK(unit_price>=0),net INTEGER NOT NULL CHECK(net>=0),tax INTEGER NOT NULL CHECK(tax>=0),cost INTEGER NOT NULL CHECK(cost>=0),returned_qty INTEGER NOT NULL DEFAULT 0 CHECK(returned_qty>=0 AND returned_qty<=qty));
CREATE TABLE journals(id INTEGER PRIMARY KEY,date TEXT NOT NULL,description TEXT NOT NULL,source TEXT NOT NULL,document_id INTEGER REFERENCES documents(id),user_id INTEGER NOT NULL REFERENCES users(id),reversal_of INTEGER UNIQUE REFERENCES journals(id),posted INTEGER NOT NULL DEFAULT 0 CHECK(posted IN(0,1)),created TEXT NOT NULL);
CREATE TABLE journal_lines(id INTEGER PRIMARY KEY,journal_id INTEGER NOT NULL REFERENCES journals(id),account TEXT NOT NULL REFERENCES accounts(code),contact_id INTEGER REFERENCES contacts(id),debit INTEGER NOT NULL DEFAULT 0 CHECK(debit>=0),credit INTEGER NOT NULL DEFAULT 0 CHECK(credit>=0),CHECK((debit>0 AND credit=0) OR (credit>0 AND debit=0)));
CREATE TABLE movements(id INTEGER PRIMARY KEY,product_id INTEGER NOT NULL REFERENCES products(id),document_id INTEGER REFERENCES documents(id),journal_id INTEGER NOT NULL REFERENCES journals(id),qty INTEGER NOT NULL,value INTEGER NOT NULL,date TEXT NOT NULL,reason TEXT NOT NULL);
CREATE TABLE payments(id INTEGER PRIMARY KEY,document_id INTEGER REFERENCES documents(id),journal_id INTEGER NOT NULL REFERENCES journals(id),shift_id INTEGER REFERENCES shifts(id),method TEXT NOT NULL CHECK(method IN('cash','card')),amount INTEGER NOT NULL,currency TEXT NOT NULL CHECK(currency IN('USD','LBP')),foreign_amount TEXT NOT NULL,rate TEXT NOT NULL,date TEXT NOT NULL);
CREATE TABLE returns(id INTEGER PRIMARY KEY,document_id INTEGER NOT NULL REFERENCES documents(id),journal_id INTEGER NOT NULL REFERENCES journals(id),date TEXT NOT NULL,total INTEGER NOT NULL CHECK(total>0),reason TEXT NOT NULL);
CREATE TABLE held_sales(id INTEGER PRIMARY KEY,name TEXT NOT NULL,payload TEXT NOT NULL,user_id INTEGER NOT NULL REFERENCES users(id),created TEXT NOT NULL);
CREATE TABLE audit(id INTEGER PRIMARY KEY,user_id INTEGER REFERENCES users(id),at TEXT NOT NULL,action TEXT NOT NULL,detail TEXT NOT NULL);
CREATE INDEX ix_documents_date ON documents(date);
CREATE INDEX ix_documents_contact ON documents(contact_id);
CREATE INDEX ix_lines_document ON document_lines(document_id);
CREATE INDEX ix_journal_account ON journal_lines(account,journal_id);
CREATE INDEX ix_payments_shift ON payments(shift_id);
CREATE INDEX ix_movements_product ON movements(product_id,date);
CREATE TRIGGER balanced_post BEFORE UPDATE OF posted ON journals WHEN NEW.posted=1 BEGIN
  SELECT CASE WHEN (SELECT COUNT(*) FROM journal_lines WHERE journal_id=NEW.id)<2 OR
  (SELECT COALESCE(SUM(debit-credit),0) FROM journal_lines WHERE journal_id=NEW.id)<>0 THEN RAISE(ABORT,'unbalanced journal') END;
END;
CREATE TRIGGER immutable_journal_update BEFORE UPDATE ON journals WHEN OLD.posted=1 BEGIN SELECT RAISE(ABORT,'posted journal is immutable'); END;
CREATE TRIGGER immutable_journal_delete BEFORE DELETE ON journals WHEN OLD.posted=1 BEGIN SELECT RAISE(ABORT,'posted journal is immutable'); END;
CREATE TRIGGER immutable_line_insert BEFORE INSERT ON journal_lines WHEN (SELECT posted FROM journals WHERE id=NEW.journal_id)=1 BEGIN SELECT RAISE(ABORT,'posted journal is immutable'); END;
CREATE TRIGGER immutable_line_update BEFORE UPDATE ON journal_lines WHEN (SELECT posted FROM journals WHERE id=OLD.journal_id)=1 OR (SELECT posted FROM journals WHERE id=NEW.journal_id)=1 BEGIN SELECT RAISE(ABORT,'posted journal is immutable'); END;
CREATE TRIGGER immutable_line_delete BEFORE DELETE ON journal_lines WHEN (SELECT posted FROM journals WHERE id=OLD.journal_id)=1 BEGIN SELECT RAISE(ABORT,'posted journal is immutable'); END;
CREATE TRIGGER immutable_audit_update BEFORE UPDATE ON audit BEGIN SELECT RAISE(ABORT,'audit is immutable'); END;
CREATE TRIGGER immutable_audit_delete BEFORE DELETE ON audit BEGIN SELECT RAISE(ABORT,'audit is immutable'); END;
CREATE TRIGGER immutable_movement_update BEFORE UPDATE ON movements BEGIN SELECT RAISE(ABORT,'movement is immutable'); END;
CREATE TRIGGER immutable_movement_delete BEFORE DELETE ON movements BEGIN SELECT RAISE(ABORT,'movement is immutable'); END;
""");
            // Adds recipe products. recipe_components keys on (product, ingredient) and forbids a
            // product listing itself. sale_consumptions is filled from existing sale lines, but
            // documents is still empty at this point, so the copy inserts nothing. Once written,
            // consumption rows cannot be updated, and deletion is blocked by a trigger. The theme
            // row uses INSERT OR IGNORE, so it never conflicts; none of the keys SeedCompany
            // inserts later is 'theme'.
            s.Execute("""
ALTER TABLE products ADD COLUMN kind TEXT NOT NULL DEFAULT 'stock' CHECK(kind IN('stock','recipe'));
ALTER TABLE document_lines ADD COLUMN is_recipe INTEGER NOT NULL DEFAULT 0 CHECK(is_recipe IN(0,1));
CREATE TABLE recipe_components(product_id INTEGER NOT NULL REFERENCES products(id),ingredient_id INTEGER NOT NULL REFERENCES products(id),qty INTEGER NOT NULL CHECK(qty>0),PRIMARY KEY(product_id,ingredient_id),CHECK(product_id<>ingredient_id));
CREATE TABLE user_preferences(user_id INTEGER NOT NULL REFERENCES users(id),key TEXT NOT NULL,value TEXT NOT NULL,PRIMARY KEY(user_id,key));
CREATE TABLE sale_consumptions(id INTEGER PRIMARY KEY,line_id INTEGER NOT NULL REFERENCES document_lines(id),product_id INTEGER NOT NULL REFERENCES products(id),qty INTEGER NOT NULL CHECK(qty>0),cost INTEGER NOT NULL CHECK(cost>=0),UNIQUE(line_id,product_id));
INSERT INTO sale_consumptions(line_id,product_id,qty,cost) SELECT l.id,l.product_id,l.qty,l.cost FROM document_lines l JOIN documents d ON d.id=l.document_id WHERE d.kind='sale';
CREATE TRIGGER immutable_consumption_update BEFORE UPDATE ON sale_consumptions BEGIN SELECT RAISE(ABORT,'sale consumption is immutable'); END;
CREATE TRIGGER immutable_consumption_delete BEFORE DELETE ON sale_consumptions BEGIN SELECT RAISE(ABORT,'sale consumption is immutable'); END;
INSERT OR IGNORE INTO settings VALUES('theme','blue');
""");
            // Warehouse 1 and price list 1 are inserted before columns default to warehouse_id 1,
            // so those defaults always point at an existing row. A product_prices row requires a
            // matching product_units row through the composite foreign key. Dropping a table in
            // SQLite also drops its indexes and triggers, which is why movements' index and both
            // triggers are created again after the table is copied into movements_v5 and renamed;
            // in the copy, journal_id becomes nullable. The stock_lots and barcode copies read
            // products, which is empty here.
            s.Execute("""
CREATE TABLE warehouses(id INTEGER PRIMARY KEY,name TEXT NOT NULL COLLATE NOCASE UNIQUE,active INTEGER NOT NULL DEFAULT 1 CHECK(active IN(0,1)));
INSERT INTO warehouses VALUES(1,'المستودع الرئيسي',1);
CREATE TABLE product_units(product_id INTEGER NOT NULL REFERENCES products(id),name TEXT NOT NULL COLLATE NOCASE,factor TEXT NOT NULL,purchase_default INTEGER NOT NULL DEFAULT 0,sale_default INTEGER NOT NULL DEFAULT 0,PRIMARY KEY(product_id,name));
CREATE TABLE product_barcodes(barcode TEXT PRIMARY KEY,product_id INTEGER NOT NULL REFERENCES products(id),is_primary INTEGER NOT NULL DEFAULT 0 CHECK(is_primary IN(0,1)));
INSERT INTO product_barcodes SELECT barcode,id,1 FROM products WHERE barcode IS NOT NULL;
CREATE TABLE price_lists(id INTEGER PRIMARY KEY,name TEXT NOT NULL COLLATE NOCASE UNIQUE,active INTEGER NOT NULL DEFAULT 1 CHECK(active IN(0,1)));
INSERT INTO price_lists VALUES(1,'السعر الأساسي',1);
CREATE TABLE product_prices(product_id INTEGER NOT NULL,unit TEXT NOT NULL COLLATE NOCASE,list_id INTEGER NOT NULL REFERENCES price_lists(id),price INTEGER NOT NULL CHECK(price>=0),PRIMARY KEY(product_id,unit,list_id),FOREIGN KEY(product_id,unit) REFERENCES product_units(product_id,name));
CREATE TABLE stock_lots(id INTEGER PRIMARY KEY,product_id INTEGER NOT NULL REFERENCES products(id),warehouse_id INTEGER NOT NULL REFERENCES warehouses(id),code TEXT NOT NULL DEFAULT '',expiry TEXT,qty INTEGER NOT NULL DEFAULT 0 CHECK(qty BETWEEN -9000000000000 AND 9000000000000),UNIQUE(product_id,warehouse_id,code));
INSERT INTO stock_lots(product_id,warehouse_id,qty) SELECT id,1,stock FROM products WHERE kind='stock';
ALTER TABLE documents ADD COLUMN warehouse_id INTEGER NOT NULL DEFAULT 1 REFERENCES warehouses(id);
ALTER TABLE document_lines ADD COLUMN unit_name TEXT NOT NULL DEFAULT '';
ALTER TABLE document_lines ADD COLUMN unit_factor TEXT NOT NULL DEFAULT '1';
ALTER TABLE document_lines ADD COLUMN lot_code TEXT;
ALTER TABLE document_lines ADD COLUMN expiry TEXT;
UPDATE document_lines SET unit_name=(SELECT unit FROM products WHERE id=product_id);
DROP TRIGGER IF EXISTS immutable_movement_update;
DROP TRIGGER IF EXISTS immutable_movement_delete;
CREATE TABLE movements_v5(id INTEGER PRIMARY KEY,product_id INTEGER NOT NULL REFERENCES products(id),document_id INTEGER REFERENCES documents(id),journal_id INTEGER REFERENCES journals(id),qty INTEGER NOT NULL,value INTEGER NOT NULL,date TEXT NOT NULL,reason TEXT NOT NULL,warehouse_id INTEGER NOT NULL DEFAULT 1 REFERENCES warehouses(id));
INSERT INTO movements_v5(id,product_id,document_id,journal_id,qty,value,date,reason) SELECT id,product_id,document_id,journal_id,qty,value,date,reason FROM movements;
DROP TABLE movements;
ALTER TABLE movements_v5 RENAME TO movements;
CREATE INDEX ix_movements_product ON movements(product_id,date);
CREATE TRIGGER immutable_movement_update BEFORE UPDATE ON movements BEGIN SELECT RAISE(ABORT,'movement is immutable'); END;
CREATE TRIGGER immutable_movement_delete BEFORE DELETE ON movements BEGIN SELECT RAISE(ABORT,'movement is immutable'); END;
ALTER TABLE held_sales ADD COLUMN warehouse_id INTEGER NOT NULL DEFAULT 1 REFERENCES warehouses(id);
ALTER TABLE recipe_components ADD COLUMN unit_name TEXT NOT NULL DEFAULT '';
ALTER TABLE recipe_components ADD COLUMN unit_factor TEXT NOT NULL DEFAULT '1';
UPDATE recipe_components SET unit_name=(SELECT unit FROM products WHERE id=ingredient_id);
CREATE TABLE stock_lot_movements(id INTEGER PRIMARY KEY,movement_id INTEGER NOT NULL REFERENCES movements(id),lot_id INTEGER NOT NULL REFERENCES stock_lots(id),line_id INTEGER REFERENCES document_lines(id),qty INTEGER NOT NULL);
CREATE INDEX ix_lots_available ON stock_lots(product_id,warehouse_id,expiry);
CREATE INDEX ix_lot_moves_line ON stock_lot_movements(line_id);
CREATE TRIGGER immutable_lot_move_update BEFORE UPDATE ON stock_lot_movements BEGIN SELECT RAISE(ABORT,'lot movement is immutable'); END;
CREATE TRIGGER immutable_lot_move_delete BEFORE DELETE ON stock_lot_movements BEGIN SELECT RAISE(ABORT,'lot movement is immutable'); END;
CREATE TABLE stock_counts(id INTEGER PRIMARY KEY,warehouse_id INTEGER NOT NULL REFERENCES warehouses(id),date TEXT NOT NULL,user_id INTEGER NOT NULL REFERENCES users(id),reason TEXT NOT NULL,opening INTEGER NOT NULL DEFAULT 0 CHECK(opening IN(0,1)));
CREATE TABLE stock_count_lines(id INTEGER PRIMARY KEY,count_id INTEGER NOT NULL REFERENCES stock_counts(id),lot_id INTEGER NOT NULL REFERENCES stock_lots(id),expected INTEGER NOT NULL,actual INTEGER NOT NULL CHECK(actual>=0),cost TEXT NOT NULL);
CREATE TRIGGER immutable_count_line_update BEFORE UPDATE ON stock_count_lines BEGIN SELECT RAISE(ABORT,'stock count is immutable'); END;
CREATE TRIGGER immutable_count_line_delete BEFORE DELETE ON stock_count_lines BEGIN SELECT RAISE(ABORT,'stock count is immutable'); END;
CREATE TABLE stock_transfers(id INTEGER PRIMARY KEY,source_id INTEGER NOT NULL REFERENCES warehouses(id),destination_id INTEGER NOT NULL REFERENCES warehouses(id),date TEXT NOT NULL,user_id INTEGER NOT NULL REFERENCES users(id),reason TEXT NOT NULL,CHECK(source_id<>destination_id));
""");
            // SQLite cannot change a CHECK constraint in place, so products is copied into a new
            // table and renamed. This adds the 'service' kind, and a service product must keep
            // stock, value and minimum at 0 and last_cost at '0'. The sign rule still holds: stock
            // 3 with value 0 passes, stock 0 with value 5 fails.
            s.Execute("""
CREATE TABLE products_v6(id INTEGER PRIMARY KEY,name TEXT NOT NULL,barcode TEXT UNIQUE,category TEXT NOT NULL DEFAULT '',unit TEXT NOT NULL DEFAULT 'قطعة',price INTEGER NOT NULL CHECK(price>=0),stock INTEGER NOT NULL DEFAULT 0 CHECK(stock BETWEEN -9000000000000 AND 9000000000000),value INTEGER NOT NULL DEFAULT 0 CHECK(value BETWEEN -9000000000000 AND 9000000000000),minimum INTEGER NOT NULL DEFAULT 0 CHECK(minimum>=0),active INTEGER NOT NULL DEFAULT 1 CHECK(active IN (0,1)),kind TEXT NOT NULL DEFAULT 'stock' CHECK(kind IN('stock','recipe','service')),last_cost TEXT NOT NULL DEFAULT '0',CHECK((stock>0 AND value>=0) OR (stock<0 AND value<=0) OR (stock=0 AND value=0)),CHECK(kind<>'service' OR (stock=0 AND value=0 AND minimum=0 AND last_cost='0')));
INSERT INTO products_v6(id,name,barcode,category,unit,price,stock,value,minimum,active,kind,last_cost) SELECT id,name,barcode,category,unit,price,stock,value,minimum,active,kind,last_cost FROM products;
DROP TABLE products;
ALTER TABLE products_v6 RENAME TO products;
""");
            // The same copy and rename again, this time widening the allowed kinds to include
            // 'raw'; every other column and constraint is carried over unchanged.
            s.Execute("""
CREATE TABLE products_v11(id INTEGER PRIMARY KEY,name TEXT NOT NULL,barcode TEXT UNIQUE,category TEXT NOT NULL DEFAULT '',unit TEXT NOT NULL DEFAULT 'قطعة',price INTEGER NOT NULL CHECK(price>=0),stock INTEGER NOT NULL DEFAULT 0 CHECK(stock BETWEEN -9000000000000 AND 9000000000000),value INTEGER NOT NULL DEFAULT 0 CHECK(value BETWEEN -9000000000000 AND 9000000000000),minimum INTEGER NOT NULL DEFAULT 0 CHECK(minimum>=0),active INTEGER NOT NULL DEFAULT 1 CHECK(active IN (0,1)),kind TEXT NOT NULL DEFAULT 'stock' CHECK(kind IN('stock','recipe','service','raw')),last_cost TEXT NOT NULL DEFAULT '0',CHECK((stock>0 AND value>=0) OR (stock<0 AND value<=0) OR (stock=0 AND value=0)),CHECK(kind<>'service' OR (stock=0 AND value=0 AND minimum=0 AND last_cost='0')));
INSERT INTO products_v11(id,name,barcode,category,unit,price,stock,value,minimum,active,kind,last_cost) SELECT id,name,barcode,category,unit,price,stock,value,minimum,active,kind,last_cost FROM products;
DROP TABLE products;
ALTER TABLE products_v11 RENAME TO products;
""");
            // Writes the application id and the schema version into the SQLite file header, where
            // other code can read them without querying any table. If a later step throws, the
            // catch deletes the whole file, header included.
            s.Execute($"PRAGMA application_id={Schema.AppId}; PRAGMA user_version={DatabaseSchemaVersion}");
            // Fixed assets: life_months must be between 1 and 1200, and residual must be below
            // cost, so a cost of 1000 allows a residual of 0 to 999. The asset trigger blocks
            // updates only to the listed basis columns, so name, category, active and note stay
            // editable. Depreciation holds one row per asset and period. line_analytics holds one
            // row per document line, and return_line_analytics one per return and line. Once
            // written, the analytics rows cannot be updated, and deletion is blocked by a trigger.
            s.Execute("""
CREATE TABLE fixed_assets(id INTEGER PRIMARY KEY,name TEXT NOT NULL,category TEXT NOT NULL DEFAULT '',cost INTEGER NOT NULL CHECK(cost>0),purchased TEXT NOT NULL,life_months INTEGER NOT NULL CHECK(life_months BETWEEN 1 AND 1200),method TEXT NOT NULL CHECK(method IN('straight','declining')),residual INTEGER NOT NULL DEFAULT 0 CHECK(residual>=0 AND residual<cost),acquisition_journal INTEGER NOT NULL REFERENCES journals(id),active INTEGER NOT NULL DEFAULT 1 CHECK(active IN(0,1)),note TEXT NOT NULL DEFAULT '');
CREATE TABLE asset_depreciation(id INTEGER PRIMARY KEY,asset_id INTEGER NOT NULL REFERENCES fixed_assets(id),period INTEGER NOT NULL CHECK(period>0),due TEXT NOT NULL,amount INTEGER NOT NULL CHECK(amount>0),journal_id INTEGER NOT NULL REFERENCES journals(id),UNIQUE(asset_id,period));
CREATE TRIGGER immutable_asset_cost BEFORE UPDATE OF cost,purchased,life_months,method,residual,acquisition_journal ON fixed_assets BEGIN SELECT RAISE(ABORT,'asset basis is immutable'); END;
CREATE TRIGGER immutable_asset_delete BEFORE DELETE ON fixed_assets BEGIN SELECT RAISE(ABORT,'asset history is immutable'); END;
CREATE TRIGGER immutable_depreciation_update BEFORE UPDATE ON asset_depreciation BEGIN SELECT RAISE(ABORT,'depreciation is immutable'); END;
CREATE TRIGGER immutable_depreciation_delete BEFORE DELETE ON asset_depreciation BEGIN SELECT RAISE(ABORT,'depreciation is immutable'); END;
CREATE TABLE line_analytics(line_id INTEGER PRIMARY KEY REFERENCES document_lines(id),category TEXT NOT NULL,kind TEXT NOT NULL,discount INTEGER NOT NULL CHECK(discount>=0),cost_known INTEGER NOT NULL CHECK(cost_known IN(0,1)));
CREATE TABLE return_line_analytics(return_id INTEGER NOT NULL REFERENCES returns(id),line_id INTEGER NOT NULL REFERENCES document_lines(id),qty INTEGER NOT NULL CHECK(qty>0),net INTEGER NOT NULL CHECK(net>=0),tax INTEGER NOT NULL CHECK(tax>=0),cost INTEGER NOT NULL CHECK(cost>=0),PRIMARY KEY(return_id,line_id));
CREATE TRIGGER immutable_line_analytics_update BEFORE UPDATE ON line_analytics BEGIN SELECT RAISE(ABORT,'sale analytics is immutable'); END;
CREATE TRIGGER immutable_line_analytics_delete BEFORE DELETE ON line_analytics BEGIN SELECT RAISE(ABORT,'sale analytics is immutable'); END;
CREATE TRIGGER immutable_return_analytics_update BEFORE UPDATE ON return_line_analytics BEGIN SELECT RAISE(ABORT,'return analytics is immutable'); END;
CREATE TRIGGER immutable_return_analytics_delete BEFORE DELETE ON return_line_analytics BEGIN SELECT RAISE(ABORT,'return analytics is immutable'); END;
CREATE INDEX ix_returns_date ON returns(date,document_id);
CREATE INDEX ix_payments_document_date ON payments(document_id,date);
CREATE INDEX ix_journals_date_source ON journals(date,source,document_id);
CREATE INDEX ix_lines_product ON document_lines(product_id,document_id);
""");
            // Existing and new payment rows default is_change to 0; a row counts as change only
            // when an insert sets it to 1.
            s.Execute("ALTER TABLE payments ADD COLUMN is_change INTEGER NOT NULL DEFAULT 0 CHECK(is_change IN(0,1));");
            // Rebuilds returns so that journal_id may be null and total may be 0. INSERT SELECT *
            // copies columns by position, so the new table must list them in the same order as the
            // old one. The date index is created again because dropping returns removed it.
            s.Execute("""
ALTER TABLE documents ADD COLUMN deleted_at TEXT;
CREATE TABLE returns_v9(id INTEGER PRIMARY KEY,document_id INTEGER NOT NULL REFERENCES documents(id),journal_id INTEGER REFERENCES journals(id),date TEXT NOT NULL,total INTEGER NOT NULL CHECK(total>=0),reason TEXT NOT NULL);
INSERT INTO returns_v9 SELECT * FROM returns;
DROP TABLE returns;
ALTER TABLE returns_v9 RENAME TO returns;
CREATE INDEX ix_returns_date ON returns(date,document_id);
""");
            // Deleting posted journals, their lines, movements, consumptions, analytics and lot
            // moves is refused unless the row belongs to the document that
            // bravivia_deleting_invoice() currently returns. Rows with no document are matched
            // through COALESCE as 0. The checkpoint and high-water inserts read the tables they
            // follow, so on a new file they yield no checkpoints and a 'document_high_water' of
            // '0'.
            s.Execute("""
CREATE TABLE deleted_document_requests(request_key TEXT PRIMARY KEY,deleted_at TEXT NOT NULL);
CREATE TABLE stock_count_checkpoints(count_id INTEGER PRIMARY KEY REFERENCES stock_counts(id),movement_id INTEGER);
INSERT INTO stock_count_checkpoints SELECT c.id,(SELECT MIN(m.id)-1 FROM movements m WHERE m.reason='جرد #'||c.id) FROM stock_counts c;
INSERT OR IGNORE INTO settings(key,value) SELECT 'document_high_water',CAST(COALESCE(MAX(id),0) AS TEXT) FROM documents;
DROP TRIGGER immutable_journal_delete;
CREATE TRIGGER immutable_journal_delete BEFORE DELETE ON journals WHEN OLD.posted=1 AND COALESCE(OLD.document_id,0)<>bravivia_deleting_invoice() BEGIN SELECT RAISE(ABORT,'posted journal is immutable'); END;
DROP TRIGGER immutable_line_delete;
CREATE TRIGGER immutable_line_delete BEFORE DELETE ON journal_lines WHEN (SELECT posted=1 AND COALESCE(document_id,0)<>bravivia_deleting_invoice() FROM journals WHERE id=OLD.journal_id) BEGIN SELECT RAISE(ABORT,'posted journal is immutable'); END;
DROP TRIGGER immutable_movement_delete;
CREATE TRIGGER immutable_movement_delete BEFORE DELETE ON movements WHEN COALESCE(OLD.document_id,0)<>bravivia_deleting_invoice() BEGIN SELECT RAISE(ABORT,'movement is immutable'); END;
DROP TRIGGER immutable_consumption_delete;
CREATE TRIGGER immutable_consumption_delete BEFORE DELETE ON sale_consumptions WHEN (SELECT document_id FROM document_lines WHERE id=OLD.line_id)<>bravivia_deleting_invoice() BEGIN SELECT RAISE(ABORT,'sale consumption is immutable'); END;
DROP TRIGGER immutable_line_analytics_delete;
CREATE TRIGGER immutable_line_analytics_delete BEFORE DELETE ON line_analytics WHEN (SELECT document_id FROM document_lines WHERE id=OLD.line_id)<>bravivia_deleting_invoice() BEGIN SELECT RAISE(ABORT,'sale analytics is immutable'); END;
DROP TRIGGER immutable_return_analytics_delete;
CREATE TRIGGER immutable_return_analytics_delete BEFORE DELETE ON return_line_analytics WHEN (SELECT document_id FROM returns WHERE id=OLD.return_id)<>bravivia_deleting_invoice() BEGIN SELECT RAISE(ABORT,'return analytics is immutable'); END;
DROP TRIGGER immutable_lot_move_delete;
CREATE TRIGGER immutable_lot_move_delete BEFORE DELETE ON stock_lot_movements WHEN (SELECT COALESCE(document_id,0) FROM movements WHERE id=OLD.movement_id)<>bravivia_deleting_invoice() BEGIN SELECT RAISE(ABORT,'lot movement is immutable'); END;
""");
            // Rebuilds payments so currency accepts any three-character code instead of the fixed
            // pair. The copy is positional, which is why is_change sits last, as it did after the
            // earlier ALTER. Both payment indexes are recreated because the drop removed them.
            s.Execute("""
CREATE TABLE IF NOT EXISTS currency_rates(code TEXT PRIMARY KEY,rate TEXT NOT NULL,updated TEXT NOT NULL);
CREATE TABLE payments_v12(id INTEGER PRIMARY KEY,document_id INTEGER REFERENCES documents(id),journal_id INTEGER NOT NULL REFERENCES journals(id),shift_id INTEGER REFERENCES shifts(id),method TEXT NOT NULL CHECK(method IN('cash','card')),amount INTEGER NOT NULL,currency TEXT NOT NULL CHECK(length(currency)=3),foreign_amount TEXT NOT NULL,rate TEXT NOT NULL,date TEXT NOT NULL,is_change INTEGER NOT NULL DEFAULT 0 CHECK(is_change IN(0,1)));
INSERT INTO payments_v12 SELECT * FROM payments;
DROP TABLE payments;
ALTER TABLE payments_v12 RENAME TO payments;
CREATE INDEX ix_payments_shift ON payments(shift_id);
CREATE INDEX ix_payments_document_date ON payments(document_id,date);
""");
            // The update trigger is dropped first because the UPDATE that fills record_order would
            // otherwise be aborted by it. Copying id gives each existing row a distinct value, as
            // the unique index needs. A new row left at the default 0 collides with any other row
            // at 0, so inserts have to supply their own record_order.
            s.Execute("""
DROP TRIGGER IF EXISTS immutable_movement_update;
ALTER TABLE movements ADD COLUMN record_order INTEGER NOT NULL DEFAULT 0;
UPDATE movements SET record_order=id;
CREATE UNIQUE INDEX ix_movements_record_order ON movements(record_order);
CREATE TRIGGER immutable_movement_update BEFORE UPDATE ON movements BEGIN SELECT RAISE(ABORT,'movement is immutable'); END;
""");
            // Shift cash counts hold one row per shift, stage and currency, and the triggers
            // forbid editing or deleting them once written, so a recount can only add rows for
            // another stage or currency.
            s.Execute("""
CREATE TABLE shift_cash_counts(shift_id INTEGER NOT NULL REFERENCES shifts(id),stage TEXT NOT NULL CHECK(stage IN('opening','actual')),currency TEXT NOT NULL CHECK(length(currency)=3),foreign_amount TEXT NOT NULL,rate TEXT NOT NULL,PRIMARY KEY(shift_id,stage,currency));
CREATE TRIGGER immutable_shift_cash_update BEFORE UPDATE ON shift_cash_counts BEGIN SELECT RAISE(ABORT,'shift cash count is immutable'); END;
CREATE TRIGGER immutable_shift_cash_delete BEFORE DELETE ON shift_cash_counts BEGIN SELECT RAISE(ABORT,'shift cash count is immutable'); END;
""");
            // A manual entry can be edited or deleted only while journal_id is null; the update
            // that first sets journal_id still passes, because the trigger tests the old value.
            // After that the row is frozen. Currency details for a journal line must be inserted
            // before its journal is posted and can never be updated or deleted.
            s.Execute("""
CREATE TABLE manual_journal_entries(id INTEGER PRIMARY KEY,revision INTEGER NOT NULL CHECK(revision>0),date TEXT NOT NULL,description TEXT NOT NULL,lines_json TEXT NOT NULL,copy_description INTEGER NOT NULL CHECK(copy_description IN(0,1)),user_id INTEGER NOT NULL REFERENCES users(id),updated TEXT NOT NULL,total_debit INTEGER NOT NULL CHECK(total_debit>=0),total_credit INTEGER NOT NULL CHECK(total_credit>=0),journal_id INTEGER UNIQUE REFERENCES journals(id));
CREATE TABLE journal_line_details(line_id INTEGER PRIMARY KEY REFERENCES journal_lines(id),currency TEXT NOT NULL CHECK(length(currency)=3),rate TEXT NOT NULL,original_debit TEXT NOT NULL,original_credit TEXT NOT NULL,note TEXT NOT NULL);
CREATE TRIGGER immutable_manual_entry_update BEFORE UPDATE ON manual_journal_entries WHEN OLD.journal_id IS NOT NULL BEGIN SELECT RAISE(ABORT,'posted journal entry is immutable'); END;
CREATE TRIGGER immutable_manual_entry_delete BEFORE DELETE ON manual_journal_entries WHEN OLD.journal_id IS NOT NULL BEGIN SELECT RAISE(ABORT,'posted journal entry is immutable'); END;
CREATE TRIGGER immutable_journal_details_insert BEFORE INSERT ON journal_line_details WHEN (SELECT j.posted FROM journal_lines l JOIN journals j ON j.id=l.journal_id WHERE l.id=NEW.line_id)=1 BEGIN SELECT RAISE(ABORT,'posted journal metadata is immutable'); END;
CREATE TRIGGER immutable_journal_details_update BEFORE UPDATE ON journal_line_details BEGIN SELECT RAISE(ABORT,'journal currency metadata is immutable'); END;
CREATE TRIGGER immutable_journal_details_delete BEFORE DELETE ON journal_line_details BEGIN SELECT RAISE(ABORT,'journal currency metadata is immutable'); END;
""");
            // Seeding runs inside the same atomic block as the schema, after every table it writes
            // to exists.
            s.SeedCompany(company,currency,username,hash);
            // The lambda only has to hand Atomic a value; the 0 is not used by Create.
            return 0;
        });
        // This runs after the atomic block has finished but still inside the try, so if it throws
        // the file is deleted as well.
        s.EnsureSynchronizationSchema();
        // Dispose comes before File.Delete so the store has released the file before it is
        // removed.
        return s;
    }catch{s.Dispose();File.Delete(path);throw;}
}
/// <summary>
/// The chart of accounts, the company settings and the administrator of a new company, on SQLite
/// and on MySQL alike.
/// </summary>
void SeedCompany(string company,string currency,string username,string hash){
    // The chart of accounts comes first: EnsureAssetAccounts and every journal line refer to it.
    foreach(var (code,name,type)in Schema.Accounts)Execute("INSERT INTO accounts VALUES($c,$n,$t)",("c",code),("n",name),("t",type));
    // This runs after the standard accounts are inserted and before any setting or user, so the
    // chart of accounts is complete before anything else is written.
    EnsureAssetAccounts();
    // The settings are written with plain INSERT, so a key that already existed would make the key
    // constraint throw and abort creation. The only earlier row is 'theme', which is not in this
    // list. The company name is trimmed, while the currency code is stored exactly as given.
    foreach(var (k,v)in new[]{("company",company.Trim()),("currency",currency),("tax_bps","0"),("exchange_rate","0"),("closed_through",""),("receipt_footer","شكرًا لزيارتكم"),("address",""),("phone",""),("tax_number",""),("auto_lock_minutes","10"),("allow_negative_stock","0")})Execute("INSERT INTO settings VALUES($k,$v)",("k",k),("v",v));
    // The administrator gets role 'admin' with the trimmed username and the hash computed in
    // Create; uniqueness of the username ignores case. The audit row has no user_id and records
    // the company name as it was passed in, untrimmed.
    Execute("INSERT INTO users(username,name,password,role) VALUES($u,$n,$p,'admin')",("u",username.Trim()),("n","المدير"),("p",hash));Execute("INSERT INTO audit(at,action,detail) VALUES($d,'company_created',$c)",("d",Now),("c",company));
}
}
