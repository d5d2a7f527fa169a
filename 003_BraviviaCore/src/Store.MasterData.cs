/*
 * Provides the Store's database access layer and its master-data operations for sign-in, users,
 * products and contacts, on either SQLite or MySQL. Command builds each statement and binds it to
 * the open transaction, and Execute, Scalar and Table run it. Atomic wraps a unit of work in one
 * transaction that is committed only after sync bookkeeping finishes. Public operations first call
 * Need to authorize the session, validate input, then write inside Atomic and add an audit row.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MySqlConnector;

namespace Bravivia.Core;
/// <summary>The single local database gateway. Every write can atomically enqueue offline sync, so the user-visible result and future replay are one unit of work.</summary>
public sealed partial class Store : IDisposable {
  /// <summary>
  /// Callers write $name placeholders. On MySQL the text goes through MySqlDialect.Translate and
  /// parameters get an @ prefix instead, while SQLite keeps $. The command joins _tx, so every call
  /// made inside Atomic shares its transaction. A null argument is bound as DBNull.Value.
  /// </summary>
  internal DbCommand Command(string sql, params (string Name, object Value)[] args) {
    ReconnectNativeDatabase();
    (sql, args) = AddSyncIdentity(sql, args); (sql, args) = AddMovementOrder(sql, args);
    QueryCount++; if (IsMySql) SetMySqlDeletionContext();
    var cmd = _db.CreateCommand(); cmd.CommandText = IsMySql ? MySqlDialect.Translate(sql) : sql; cmd.Transaction = _tx;
    foreach (var (name, value) in args) { var parameter = cmd.CreateParameter(); parameter.ParameterName = (IsMySql ? "@" : "$") + name; parameter.Value = value ?? DBNull.Value; cmd.Parameters.Add(parameter); }
    return cmd;
  }
  internal int Execute(string sql, params (string Name, object Value)[] args) {
    // Every statement run through Execute, the audit inserts included, passes its SQL, arguments
    // and affected row count to RecordSyncMutation.
    using var cmd = Command(sql, args); var rows = cmd.ExecuteNonQuery(); RecordSyncMutation(sql, args, rows); return rows;
  }
  internal object Scalar(string sql, params (string Name, object Value)[] args) {
    // On MySQL the raw result goes through MySqlValue with no target type before it is returned.
    using var cmd = Command(sql, args); var value = cmd.ExecuteScalar(); return IsMySql ? MySqlValue(value, null) : value;
  }
  internal long ScalarLong(string sql, params (string Name, object Value)[] args)
    => Convert.ToInt64(Scalar(sql, args) ?? 0, CultureInfo.InvariantCulture);
  internal DataTable Table(string sql, params (string Name, object Value)[] args) {
    if (IsMySql && sql.Trim().Equals("PRAGMA foreign_key_check", StringComparison.OrdinalIgnoreCase)) return MySqlForeignKeyErrors();
    using var cmd = Command(sql, args); using var reader = cmd.ExecuteReader();
    // On MySQL, MySqlFieldType picks each column's type from the reader type, the column name, its
    // numeric scale and its base column name. MySqlValue then converts each value to that type,
    // and null becomes DBNull.
    var table = new DataTable(); var schema = IsMySql ? reader.GetColumnSchema() : null;
    for (int i = 0; i < reader.FieldCount; i++)
      table.Columns.Add(reader.GetName(i), IsMySql ? MySqlFieldType(reader.GetFieldType(i), reader.GetName(i), schema[i].NumericScale, schema[i].BaseColumnName) : reader.GetFieldType(i));
    while (reader.Read()) {
      var values = new object[reader.FieldCount]; reader.GetValues(values);
      if (IsMySql) for (int i = 0; i < values.Length; i++) values[i] = MySqlValue(values[i], table.Columns[i].DataType) ?? DBNull.Value;
      table.Rows.Add(values);
    }
    return table;
  }
  /// <summary>
  /// This must be read right after its INSERT and before Audit, because Audit also inserts a row
  /// and would change the last inserted id.
  /// </summary>
  long Id => ScalarLong(IsMySql ? "SELECT LAST_INSERT_ID()" : "SELECT last_insert_rowid()");
  /// <summary>
  /// A nested call runs inside the outer transaction and opens none of its own. The outermost call
  /// opens a ReadCommitted transaction on MySQL, or a non-deferred one on SQLite. If the action
  /// throws, the transaction is disposed without Commit. The finally block always clears _tx, and
  /// it clears sync capture only when no sync scope is still open.
  /// </summary>
  T Atomic<T>(Func<T> action) {
    if (_tx is not null) return action();
    ReconnectNativeDatabase();
    using var tx = IsMySql ? _db.BeginTransaction(IsolationLevel.ReadCommitted) : ((SqliteConnection)_db).BeginTransaction(false); _tx = tx;
    try {
      // On MySQL, every write transaction first locks the single row of bravivia_write_lock, so
      // writers run one at a time like SQLite's single writer.
      if (IsMySql) Scalar("SELECT id FROM bravivia_write_lock WHERE id=1 FOR UPDATE");
      BeginSyncTransaction(); T result = action(); FinishSyncTransaction(); tx.Commit(); return result;
    } finally { _tx = null; if (_syncScopeDepth == 0) ClearSyncCapture(); }
  }
  /// <summary>
  /// A key with no row yields an empty string, not null.
  /// </summary>
  public string Setting(string key) => Convert.ToString(Scalar("SELECT value FROM settings WHERE key=$k", ("k", key)), CultureInfo.InvariantCulture) ?? "";
  /// <summary>
  /// Trimmed length is what counts: "  ab  " passes as 2 characters. A blank value, or one over 200
  /// characters after trimming, throws.
  /// </summary>
  static void Required(string value, string field) {
    if (string.IsNullOrWhiteSpace(value) || value.Trim().Length > 200) throw new BusinessException($"{field}: أدخل قيمة من 1 إلى 200 حرف.");
  }
  /// <summary>
  /// Checks run in this order: a session exists, sync is not retired, and the offline authorization
  /// window is still open (this last check is skipped while replaying). Then comes the
  /// approved-offline check, and a fresh read of the user's role and active flag unless an
  /// authoritative pull is running. Any change to that row signs the user out. An empty roles list
  /// admits every signed-in role.
  /// </summary>
  Session Need(params string[] roles) {
    if (User is null) throw new BusinessException("سجل الدخول أولًا.");
    RequireSynchronizationNotRetired();
    if (!_syncReplay) {
      RefreshSyncBinding(); DateTimeOffset now = SynchronizationNow(_syncBinding);
      if (_syncBinding is not null && _syncBinding.OfflineUntil <= now) throw new BusinessException("Offline authorization expired. Connect to renew access.");
    }
    RequireApprovedOfflineUser(User.Id);
    if (!_syncAuthoritativePull) {
      var check = Table("SELECT role,active FROM users WHERE id=$id", ("id", User.Id));
      if (check.Rows.Count == 0 || Convert.ToInt64(check.Rows[0]["active"]) != 1 || (string)check.Rows[0]["role"] != User.Role) { User = null; throw new BusinessException("تغيرت صلاحيات الحساب؛ سجل الدخول مجددًا."); }
    }
    if (roles.Length > 0 && !roles.Contains(User.Role)) throw new BusinessException("ليست لديك صلاحية لهذه العملية.");
    return User;
  }
  void Audit(string action, string detail) => Execute(
    "INSERT INTO audit(user_id,at,action,detail) VALUES($u,$t,$a,$d)",
    ("u", User?.Id), ("t", Now), ("a", action), ("d", detail));

  /// <summary>Validates username/password or the per-account PIN and opens a local session.</summary>
  public Session Login(string username, string password, bool usePin = false, bool requireActive = true) {
    // User is cleared first, so a failed attempt never leaves the earlier session in place. A bad
    // password returns a Session carrying the negated user id instead of throwing, so this
    // transaction commits without writes. The failure is then counted in LoginFailed's own
    // transaction. An unknown or locked account throws here and is not counted.
    User = null; var result = Atomic(() => {
    var table = Table("SELECT * FROM users WHERE username=$u COLLATE NOCASE", ("u", username.Trim()));
    if (table.Rows.Count == 0) throw new BusinessException("اسم المستخدم أو كلمة المرور غير صحيح.");
    DataRow row = table.Rows[0]; string locked = row["locked_until"] as string;
    if (locked is not null && DateTimeOffset.Parse(locked, CultureInfo.InvariantCulture) > DateTimeOffset.UtcNow) throw new BusinessException("الحساب مقفل مؤقتًا؛ حاول بعد خمس دقائق.");
    string value = usePin ? Passwords.NormalizePin(password) : password;
    string stored = usePin ? row["pin"] as string : row["password"] as string;
    // All of these must hold: the account is active (unless requireActive is false), a stored hash
    // exists, and for a PIN the normalized value has 4 to 8 digits. Only then is the hash
    // verified.
    bool ok = (!requireActive || Convert.ToInt64(row["active"]) == 1) && stored is not null &&
              (!usePin || Regex.IsMatch(value, "^[0-9]{4,8}$")) && Passwords.Verify(value, stored);
    if (!ok) return new Session(-Convert.ToInt64(row["id"]), "", "", "");
    // A successful login resets the failure counter and clears any lock.
    Execute("UPDATE users SET failures=0,locked_until=NULL WHERE id=$id", ("id", row["id"]));
    User = new Session(Convert.ToInt64(row["id"]), (string)row["username"], (string)row["name"], (string)row["role"]);
    Audit(usePin ? "pin_login" : "login", username); return User; });
    if (result.Id >= 0) return result;
    return LoginFailed(-result.Id);
  }
  /// <summary>
  /// Five failures in a row lock the account. For example, failures=4 becomes 5, and locked_until
  /// is set to UTC now plus five minutes in the "O" round-trip format that Login parses back. The
  /// same generic message as an unknown username is thrown after the count is committed.
  /// </summary>
  Session LoginFailed(long id) {
    Atomic(() => {
    Execute("UPDATE users SET failures=failures+1,locked_until=CASE WHEN failures+1>=5 THEN $t ELSE NULL END WHERE id=$id",
      ("id", id), ("t", DateTimeOffset.UtcNow.AddMinutes(5).ToString("O")));
    Audit("failed_login", id.ToString(CultureInfo.InvariantCulture)); return 0; });
    throw new BusinessException("اسم المستخدم أو كلمة المرور غير صحيح.");
  }
  public void Logout() => User = null;

  /// <summary>Changes only the signed-in account's password after proving the current one.</summary>
  public void ChangePassword(string oldPassword, string newPassword) {
    // The identity-change scope is held for the whole method. The new hash is computed before the
    // transaction opens, and the old password is checked inside it.
    using var identity = BeginIdentityChange(); var u = Need();
    string hash = Passwords.Hash(newPassword);
    Atomic(() => {
    if (!Passwords.Verify(oldPassword, (string)Scalar("SELECT password FROM users WHERE id=$id", ("id", u.Id)))) throw new BusinessException("كلمة المرور الحالية غير صحيحة.");
    Execute("UPDATE users SET password=$p WHERE id=$id", ("p", hash), ("id", u.Id));
    Audit("password_changed", u.Username); return 0; });
  }
  public DataTable Users() {
    Need("admin");
    // Only the PIN's on/off state is returned, never the password or PIN hash.
    return Table("SELECT id AS 'الرقم',username AS 'المستخدم',name AS 'الاسم',role AS 'الدور',active AS 'نشط',CASE WHEN pin IS NULL THEN 'غير مفعّل' ELSE 'مفعّل' END AS 'PIN' FROM users ORDER BY id");
  }
  /// <summary>Creates or updates a user. A new user needs a password; an empty password keeps the old one.</summary>
  public void SaveUser(long id, string username, string name, string password, string role, bool active, string pin = null, bool clearPin = false) {
    // An admin cannot demote or deactivate their own account. The password and PIN hashes are
    // computed before the transaction.
    using var identity = BeginIdentityChange(); var admin = Need("admin"); Required(username, "اسم المستخدم"); Required(name, "الاسم");
    if (role is not ("admin" or "accountant" or "cashier")) throw new BusinessException("دور غير صالح.");
    if (id == admin.Id && (role != "admin" || !active)) throw new BusinessException("لا يمكنك إيقاف حسابك أو إزالة صلاحية المدير منه.");
    // An empty password gives a null hash, and COALESCE in the update then keeps the stored
    // password.
    string hash = password.Length > 0 ? Passwords.Hash(password) : null;
    if (clearPin && !string.IsNullOrEmpty(pin)) throw new BusinessException("اختر إضافة PIN أو إزالته.");
    string pinHash = !string.IsNullOrEmpty(pin) ? Passwords.HashPin(pin) : null;
    Atomic(() => {
    if (id == 0) {
      if (hash is null) throw new BusinessException("أدخل كلمة مرور.");
      Execute("INSERT INTO users(username,name,password,role,active) VALUES($u,$n,$p,$r,$a)",
        ("u", username.Trim()), ("n", name.Trim()), ("p", hash), ("r", role), ("a", active ? 1 : 0));
    } else {
      // A user with an open shift cannot be deactivated or given a role other than cashier or
      // admin.
      if (ScalarLong("SELECT COUNT(*) FROM shifts WHERE user_id=$id AND closed IS NULL", ("id", id)) > 0 &&
          (!active || (role is not ("cashier" or "admin"))))
        throw new BusinessException("أغلق وردية المستخدم أولًا.");
      // Saving an existing user also resets failed attempts and removes any lockout.
      Execute("UPDATE users SET username=$u,name=$n,password=COALESCE($p,password),role=$r,active=$a,failures=0,locked_until=NULL WHERE id=$id",
        ("u", username.Trim()), ("n", name.Trim()), ("p", hash), ("r", role), ("a", active ? 1 : 0), ("id", id));
    }
    // The new id is read here, before Audit inserts its row.
    if (id == 0) id = Id;
    // With clearPin the pin is set to null. When neither a pin nor clearPin is given, the stored
    // PIN stays untouched.
    if (pinHash is not null || clearPin) Execute("UPDATE users SET pin=$p WHERE id=$id", ("p", pinHash), ("id", id));
    Audit("user_saved", username); return 0; });
  }
  public IReadOnlyList<Product> Products(bool activeOnly = false, long? warehouseId = null)
    => ReadProducts(activeOnly, warehouseId, null);
  public Product Product(long id, long? warehouseId = null)
    => ReadProducts(false, warehouseId, id).SingleOrDefault() ?? throw new BusinessException("الصنف غير موجود.");
  /// <summary>
  /// Products are loaded first. Recipe components are fetched only when a recipe is present. A
  /// single aggregate then sums unexpired stock_lots per product, limited to the given warehouse
  /// when one is passed.
  /// </summary>
  IReadOnlyList<Product> ReadProducts(bool activeOnly, long? warehouseId, long? id) {
    var user = Need();
    if (warehouseId is { } warehouseFilter) CheckWarehouse(warehouseFilter, true);
    // Small-business policy is read once for the whole list; do not query settings
    // separately for every product row or POS catalogue.
    bool negative = AllowNegativeStock;
    var products = Table(
      "SELECT * FROM products WHERE ($id IS NULL OR id=$id)" + (activeOnly ? " AND active=1" : "") + " ORDER BY name",
      ("id", id)).Rows.Cast<DataRow>().Select(ReadProduct).ToList();
    // recipes stays null when no recipe is loaded, and the code below only indexes it for recipe
    // products.
    var recipes = products.Any(p => p.Kind == "recipe")
      ? Table("SELECT c.product_id,c.ingredient_id,c.qty,p.active,p.kind FROM recipe_components c JOIN products p ON p.id=c.ingredient_id WHERE $id IS NULL OR c.product_id=$id",
          ("id", id)).Rows.Cast<DataRow>().ToLookup(r => (long)r["product_id"])
      : null;
    // One aggregate query supplies all product stock and recipe-ingredient
    // availability.
    var availabilityArgs = new List<(string Name, object Value)> {("w", warehouseId), ("today", Today)};
    string recipeFilter = "";
    // For example, product 7 with ingredients 3 and 5 yields stock0=7, stock1=3 and stock2=5. The
    // filter then reads "AND product_id IN ($stock0,$stock1,$stock2)".
    if (id is { } requestedId) {
      var relevantIds = new[] { requestedId }
        .Concat(recipes?[requestedId].Select(r => (long)r["ingredient_id"]) ?? [])
        .Distinct().ToArray();
      for (int i = 0; i < relevantIds.Length; i++) availabilityArgs.Add(($"stock{i}", relevantIds[i]));
      recipeFilter = " AND product_id IN (" + string.Join(",", Enumerable.Range(0, relevantIds.Length).Select(i => $"$stock{i}")) + ")";
    }
    var available = Table(
      "SELECT product_id,SUM(qty) qty FROM stock_lots WHERE ($w IS NULL OR warehouse_id=$w) AND (expiry IS NULL OR expiry>=$today)" + recipeFilter + " GROUP BY product_id",
      availabilityArgs.ToArray()).Rows.Cast<DataRow>()
      .ToDictionary(r => (long)r[0], r => (long)r[1]);
    return products.Select(p => {
      // A product with no unexpired lots gets 0.
      long value = available.GetValueOrDefault(p.Id);
      bool ingredientsUsable = true;
      if (p.Kind == "recipe") {
        var components = recipes[p.Id].ToList();
        // A menu recipe consumes stock items or raw ingredients only. Sellable
        // service rows are not stock and must never make a recipe unavailable.
        ingredientsUsable = components.Count > 0 &&
          components.All(r => (long)r["active"] == 1 && (string)r["kind"] is "stock" or "raw");
        // For each component, the available quantity is divided by its per-portion qty, and an
        // inactive ingredient counts as 0. The minimum across components is floored at 0 and
        // multiplied by 1000, the same factor SaveProduct applies to minimum. For example,
        // 5000/2000=2 and 9000/3000=3 give 2×1000=2000. Overflow throws.
        value = components.Count == 0 ? 0
          : checked(Math.Max(0, components.Min(r => (long)r["active"] == 1 ? available.GetValueOrDefault((long)r["ingredient_id"]) / (long)r["qty"] : 0)) * 1000);
      }
      // Without a warehouse, non-recipe products keep the stored stock column. CanSell still uses
      // the summed unexpired lot quantity in value.
      return p with {
        Stock = p.Kind == "recipe" || warehouseId is not null ? value : p.Stock, CanSell = p.Active && ingredientsUsable && (p.Kind == "service" || negative || value > 0),
        // Cost and value data are confidential; cashiers still receive the name,
        // barcode and sellable quantity needed to ring sales safely.
        CostOverride = user.Role == "cashier" ? 0 : p.UnitCost, Value = user.Role == "cashier" ? 0 : p.Value,
        LastCost = user.Role == "cashier" ? 0 : p.LastCost
      };
    }).ToList();
  }
  /// <summary>
  /// A null barcode becomes "". last_cost is stored as text and parsed with the invariant culture.
  /// </summary>
  static Product ReadProduct(DataRow p) => new((long)p["id"], (string)p["name"], p["barcode"] is DBNull ? "" : (string)p["barcode"], (string)p["category"],
    (string)p["unit"], (long)p["price"], (long)p["stock"], (long)p["value"], (long)p["minimum"], (long)p["active"] == 1, (string)p["kind"], decimal.Parse((string)p["last_cost"], CultureInfo.InvariantCulture));
  /// <summary>
  /// Unlike Product, this performs no authorization and no cashier masking, and it reads stored
  /// values only.
  /// </summary>
  Product ProductById(long id) {
    var rows = Table("SELECT * FROM products WHERE id=$id", ("id", id));
    if (rows.Rows.Count == 0) throw new BusinessException("الصنف غير موجود.");
    return ReadProduct(rows.Rows[0]);
  }
  /// <summary>
  /// minimum must be between 0 and 1,000,000 with at most three decimals. For example, 2.5 is
  /// accepted and stored as 2500, while 2.5005 is rejected. The sync command scope records every
  /// argument.
  /// </summary>
  public long SaveProduct(long id, string name, string barcode, string category, string unit, long price, decimal minimum, bool active = true, string kind = "stock", bool? showInPos = null, ProductPricing pricing = null) {
    using var sync = BeginSyncCommand(nameof(SaveProduct), new { id, name, barcode, category, unit, price, minimum, active, kind, showInPos, pricing });
    Need("admin", "accountant"); Required(name, "اسم الصنف"); Required(unit, "الوحدة"); Money.Valid(price); if (minimum < 0 || minimum > 1000000 || decimal.Round(minimum, 3) != minimum) throw new BusinessException("حد المخزون غير صالح.");
    if (barcode.Length > 100 || category.Length > 100) throw new BusinessException("الباركود أو التصنيف طويل جدًا.");
    if (kind is not ("stock" or "recipe" or "service" or "raw")) throw new BusinessException("نوع الصنف غير صالح.");
    if (kind == "service" && minimum != 0) throw new BusinessException("الخدمة لا تملك مخزونًا؛ اجعل الحد الأدنى صفرًا.");
    return Atomic(() => {
      string cleanBarcode = barcode.Trim();
      if (cleanBarcode.Length > 0) CheckBarcodeOwner(cleanBarcode, id);
      // The primary unit defines the canonical stock quantity. Changing it after
      // stock or recipes exist would silently reinterpret old rows.
      if (id > 0 && ProductById(id).Unit != unit.Trim()) {
        if (PreviewProductRemoval(id).Archive || ScalarLong("SELECT COUNT(*) FROM recipe_components WHERE product_id=$id", ("id", id)) > 0)
          throw new BusinessException("وحدة التخزين ثابتة للصنف المستخدم. أضف وحدة تحويل بدل تغييرها.");
        Execute("DELETE FROM product_prices WHERE product_id=$id;DELETE FROM product_units WHERE product_id=$id", ("id", id));
      }
      if (id == 0) {
        Execute("INSERT INTO products(name,barcode,category,unit,price,minimum,active,kind) VALUES($n,$b,$c,$u,$p,$m,$a,$k)",
          ("n", name.Trim()), ("b", string.IsNullOrWhiteSpace(barcode) ? null : barcode.Trim()), ("c", category.Trim()), ("u", unit.Trim()), ("p", price), ("m", Money.Round(minimum * 1000)), ("a", active ? 1 : 0), ("k", kind));
        id = Id;
      } else {
        var old = ProductById(id);
        // A kind change is allowed only from a stocked product to stock or raw. Any other change,
        // including one into or out of a service or recipe, throws.
        if (old.Kind != kind && (!old.IsStocked || !(kind is "stock" or "raw")))
          throw new BusinessException("يمكن تبديل المخزون والمواد الخام فقط. أنشئ صنفًا جديدًا لتغيير نوع الخدمة أو الوصفة.");
        Execute("UPDATE products SET name=$n,barcode=$b,category=$c,unit=$u,price=$p,minimum=$m,active=$a,kind=$k WHERE id=$id",
          ("n", name.Trim()), ("b", string.IsNullOrWhiteSpace(barcode) ? null : barcode.Trim()), ("c", category.Trim()), ("u", unit.Trim()), ("p", price), ("m", Money.Round(minimum * 1000)), ("a", active ? 1 : 0), ("k", kind), ("id", id));
      }
      SyncPrimaryBarcode(id, cleanBarcode); EnsureUnits(id, unit.Trim());
      // Stock and raw products get an empty-code lot in every warehouse. INSERT OR IGNORE lets a
      // re-save skip rows that the table's constraints reject instead of failing.
      if (kind is "stock" or "raw") foreach (DataRow warehouse in Table("SELECT id FROM warehouses ORDER BY id").Rows)
        Execute("INSERT OR IGNORE INTO stock_lots(product_id,warehouse_id,code) VALUES($p,$w,'')", ("p", id), ("w", warehouse[0]));
      // A null showInPos or null pricing leaves the current setting unchanged.
      if (showInPos is bool visible) SetProductPosVisibility(id, visible);
      if (pricing is not null) ApplyProductPricing(id, pricing);
      Audit("product_saved", id.ToString(CultureInfo.InvariantCulture)); return id;
    });
  }
  public IReadOnlyList<Contact> Contacts(string kind) {
    // The balance is the sum of total minus returned minus paid over the contact's documents, or 0
    // when it has none.
    Need(); return Table("SELECT c.*,COALESCE((SELECT SUM(d.total-d.returned-d.paid) FROM documents d WHERE d.contact_id=c.id),0) balance FROM contacts c WHERE kind=$k ORDER BY name", ("k", kind)).Rows
      .Cast<DataRow>().Select(r => new Contact((long)r["id"], (string)r["name"], (string)r["kind"], (string)r["phone"], (long)r["credit_limit"], (long)r["balance"])).ToList();
  }
  public long SaveContact(long id, string name, string kind, string phone, long limit) {
    // Money.Valid is given false for the credit limit, and the kind must be customer or supplier.
    using var sync = BeginSyncCommand(nameof(SaveContact), new { id, name, kind, phone, limit }); Need("admin", "accountant"); Required(name, "الاسم"); Money.Valid(limit, false);
    if (kind is not ("customer" or "supplier") || phone.Length > 100) throw new BusinessException("بيانات جهة الاتصال غير صالحة.");
    return Atomic(() => {
    if (id == 0) { Execute("INSERT INTO contacts(name,kind,phone,credit_limit) VALUES($n,$k,$p,$l)", ("n", name.Trim()), ("k", kind), ("p", phone), ("l", limit)); id = Id; }
    else Execute("UPDATE contacts SET name=$n,phone=$p,credit_limit=$l WHERE id=$id AND kind=$k", ("n", name.Trim()), ("p", phone), ("l", limit), ("id", id), ("k", kind));
    Audit("contact_saved", id.ToString(CultureInfo.InvariantCulture)); return id; });
  }
}
