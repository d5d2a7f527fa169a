/*
 * Keeps per-lot stock balances in step with stock movements and offers two stock commands: a
 * transfer between warehouses and a posted stock count. ChangeLots applies a signed quantity to
 * one or more lots and returns the per-lot deltas. RecordLotChanges then stores those deltas
 * against a movement, and OriginalLots spreads a returned quantity over the lots a sale line drew
 * from. TransferStock and PostStockCount each open a sync command scope and do all their writes
 * inside Atomic, using these helpers. The file also holds sync bookkeeping: per-flow timestamps,
 * method and table name sets, the capture record and the scope that clears it.
 */
using System.Data;
using System.Text.Json;
namespace Bravivia.Core;
public sealed partial class Store
{
    /// <summary>
    /// Formats the value with the invariant culture and parses it back with the same culture, so
    /// the result does not depend on the machine's culture; a value that does not format as a
    /// number makes the parse throw.
    /// </summary>
    internal static decimal InvariantDecimal(object value) => decimal.Parse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Matches the trimmed, lower-cased name against Arabic and Latin spellings, with weight in
    /// grams and volume in millilitres: kg gives ("weight", 1000) and ml gives ("volume", 1). Any
    /// other name gives null, which callers must handle.
    /// </summary>
    internal static (string Dimension, decimal Factor)? StandardUnit(string unit) => unit.Trim().ToLowerInvariant() switch
    {
        "kg" or "كغ" or "كجم" or "كيلو" or "كيلوغرام" => ("weight", 1000m),
        "غرام" or "جرام" or "g" or "غ" => ("weight", 1m),
        "لتر" or "l" or "ل" => ("volume", 1000m),
        "ml" or "مل" or "ملليلتر" => ("volume", 1m),
        _ => null
    };

    private partial record Prepared(Product Product, long Quantity, long Price, long Net, long Tax, long Cost, string Unit = "", decimal Factor = 1, string? BatchCode = null, string? Expiry = null);
    private record Consumption(long ProductId, long Quantity, long Cost, long OriginalQuantity = 0, long OriginalCost = 0);
    /// <summary>
    /// Applies a signed quantity to lots of one product in one warehouse and returns each nonzero
    /// lot delta applied. The first matching case wins: an explicit restore map, then a fixed lot,
    /// then a receipt (qty &gt; 0), then nothing for zero, and otherwise a withdrawal taken across
    /// lots.
    /// </summary>
    private List<(long LotId, long Quantity)> ChangeLots(long productId, long qty, long warehouse, string? code, string? expiry, bool negative, bool expired, long? fixedLot = null, IReadOnlyDictionary<long, long>? restore = null)
    {
        CheckWarehouse(warehouse, false);
        var changes = new List<(long LotId, long Quantity)>();
        // Every lot update goes through here, so the returned list matches exactly what was
        // written, and zero deltas are neither written nor listed.
        void Change(long lot, long delta)
        {
            if (delta == 0) return;
            // The WHERE clause also checks product and warehouse, so a lot id from another product
            // or warehouse updates no row and throws instead of moving foreign stock.
            if (Execute("UPDATE stock_lots SET qty=qty+$q WHERE id=$l AND product_id=$p AND warehouse_id=$w", ("q", delta), ("l", lot), ("p", productId), ("w", warehouse)) != 1)
                throw new BusinessException("دفعة المخزون غير موجودة في المستودع.");
            changes.Add((lot, delta));
        }
        if (restore != null)
        {
            // The restore amounts must add up to qty exactly. For example, restoring 300 and 200
            // to two lots requires qty = 500.
            if (restore.Values.Sum() != qty) throw new BusinessException("كميات الدفعات المرتجعة غير متطابقة.");
            foreach (var item in restore) Change(item.Key, item.Value);
            return changes;
        }
        if (fixedLot != null)
        {
            // Only withdrawals are checked against this balance. An addition to the fixed lot is
            // applied as given.
            var lotQty = ScalarLong("SELECT qty FROM stock_lots WHERE id=$l AND product_id=$p AND warehouse_id=$w", ("l", fixedLot), ("p", productId), ("w", warehouse));
            if (qty < 0 && lotQty < -qty) throw new BusinessException("رصيد الدفعة لا يكفي.");
            Change(fixedLot.Value, qty);
            return changes;
        }
        if (qty > 0)
        {
            // Stock from an earlier overdraw sits in the blank lot (empty code, no expiry) with a
            // negative balance, and a receipt pays that deficit back first.
            var bought = LotId(productId, warehouse, code, expiry);
            var withdrawal = LotId(productId, warehouse, "", null);
            var withdrawalQty = ScalarLong("SELECT qty FROM stock_lots WHERE id=$l", ("l", withdrawal));
            // Example: the blank lot holds -300 and 1000 arrive for lot X. Then 300 go to the
            // blank lot and 700 to X. If the receipt itself targets the blank lot, no split is
            // made.
            var refund = bought != withdrawal && withdrawalQty < 0 ? Math.Min(qty, -withdrawalQty) : 0;
            Change(withdrawal, refund);
            Change(bought, qty - refund);
            return changes;
        }
        if (qty == 0) return changes;
        var need = -qty;
        // When negative stock is not allowed, the whole amount must be available up front, so a
        // shortfall throws before any lot changes. Expired lots count only when expired is true.
        if (!negative && AvailableStock(productId, warehouse, expired) < need) throw new BusinessException("رصيد المستودع المتاح لا يكفي؛ الدفعات المنتهية غير متاحة للبيع.");
        // Lots that expire first are used first, and lots with no expiry are used last; ties go by
        // id. Only lots with a positive balance are drawn, and a batch code limits the draw to
        // that code.
        foreach (DataRow lot in Table("SELECT id,qty FROM stock_lots WHERE product_id=$p AND warehouse_id=$w AND qty>0" + (code != null ? " AND code=$c" : "") + (expired ? "" : " AND (expiry IS NULL OR expiry>=$today)") + " ORDER BY expiry IS NULL,expiry,id", ("p", productId), ("w", warehouse), ("c", code), ("today", Today)).Rows)
        {
            var take = Math.Min(need, (long)lot["qty"]);
            Change((long)lot["id"], -take);
            need -= take;
            if (need == 0) break;
        }
        if (need > 0)
        {
            // Any remainder may only overdraw the blank lot, and only when negative stock is
            // allowed and no batch code was requested.
            if (!negative || code != null) throw new BusinessException("رصيد الدفعة لا يكفي.");
            Change(LotId(productId, warehouse, "", null), -need);
        }
        return changes;
    }
    private void RecordLotChanges(long movement, long? line, IEnumerable<(long LotId, long Quantity)> changes)
    {
        // Each delta becomes one row tied to the movement and, when given, the document line. This
        // is what OriginalLots later reads back for returns.
        foreach (var (lot, qty) in changes) Execute("INSERT INTO stock_lot_movements(movement_id,lot_id,line_id,qty) VALUES($m,$l,$n,$q)", ("m", movement), ("l", lot), ("n", line), ("q", qty));
    }
    /// <summary>
    /// Splits a return of quantity across the lots that the line's non-return outgoing movements
    /// drew from, so stock goes back to its source lots. Returns null when the line has no such lot
    /// records.
    /// </summary>
    private IReadOnlyDictionary<long, long>? OriginalLots(DocumentLine line, long productId, long quantity)
    {
        var table = Table("SELECT lm.lot_id,SUM(-lm.qty) qty FROM stock_lot_movements lm JOIN movements m ON m.id=lm.movement_id WHERE lm.line_id=$l AND m.product_id=$p AND m.qty<0 AND lm.qty<0 AND m.reason<>'مرتجع' GROUP BY lm.lot_id ORDER BY lm.lot_id", ("l", line.Id), ("p", productId));
        if (table.Rows.Count == 0) return null;
        var total = table.Rows.Cast<DataRow>().Sum(r => (long)r["qty"]);
        // This is the physical amount already returned, taken as ReturnedQty's share of the line
        // quantity and applied to the total drawn.
        var priorPhysical = Money.Round((decimal)total * line.ReturnedQty / line.Quantity);
        var returnedAfter = priorPhysical + quantity;
        var result = new Dictionary<long, long>();
        long taken = 0, priorTaken = 0, cumulativeTaken = 0;
        // Both the prior and the new returned amounts are rounded on running totals rather than
        // per lot, so the results add up to exactly quantity. Example: lots of 600 and 400 with
        // nothing returned before and quantity 500 give round(300) then 500 - 300 = 200.
        foreach (DataRow row in table.Rows)
        {
            taken += (long)row["qty"];
            var priorAllocated = Money.Round((decimal)priorPhysical * taken / total);
            var returnedAllocated = Money.Round((decimal)returnedAfter * taken / total);
            result[(long)row["lot_id"]] = returnedAllocated - cumulativeTaken - (priorAllocated - priorTaken);
            priorTaken = priorAllocated;
            cumulativeTaken = returnedAllocated;
        }
        return result;
    }
    /// <summary>
    /// Moves stock from the source to the destination warehouse lot by lot, keeping each lot's code
    /// and expiry, and returns the transfer id.
    /// </summary>
    public long TransferStock(long source, long destination, IReadOnlyList<StockTransferLine> lines, string reason)
    {
        using (BeginSyncCommand("TransferStock", new { source, destination, lines, reason }))
        {
            Need("admin", "accountant"); Required(reason, "سبب التحويل");
            // Warehouses must differ and there must be 1 to 500 lines. This check runs before the
            // transaction opens.
            if (source == destination || lines.Count == 0 || lines.Count > 500) throw new BusinessException("اختر مستودعين مختلفين وأصنافًا للتحويل.");
            return Atomic(() =>
            {
                CheckWarehouse(source, true); CheckWarehouse(destination, true);
                var date = CheckDate(null);
                Execute("INSERT INTO stock_transfers(source_id,destination_id,date,user_id,reason) VALUES($s,$d,$t,$u,$r)", ("s", source), ("d", destination), ("t", date), ("u", Need().Id), ("r", reason));
                var transfer = Id;
                foreach (var requested in lines)
                {
                    var product = ProductById(requested.ProductId);
                    if (!product.IsStocked) throw new BusinessException(product.Kind == "service" ? "الخدمة لا تملك مخزونًا للنقل." : "حوّل مكونات الوصفات بدل المشروب.");
                    var baseQty = BaseQuantity(product.Id, requested.Quantity, requested.Unit);
                    // Expired lots may be moved, but the source can never go negative. A batch
                    // code limits the draw to that batch.
                    var ledger = ChangeLots(product.Id, -baseQty, source, requested.BatchCode, null, false, true);
                    // The movement has quantity 0 and value 0 because the product's overall stock
                    // and value stay the same. Only the lot rows record the move.
                    Execute("INSERT INTO movements(id,product_id,qty,value,date,reason,warehouse_id) VALUES($i,$p,0,0,$t,$r,$w)", ("i", NextMovementId), ("p", product.Id), ("t", date), ("r", "تحويل #" + transfer + ": " + reason), ("w", source));
                    var outMovement = Id;
                    RecordLotChanges(outMovement, null, ledger);
                    // Each lot taken from the source is received at the destination with the same
                    // code and expiry. Under ChangeLots' receipt rule, this first refills a
                    // negative blank lot there.
                    foreach (var (lot, qty) in ledger)
                    {
                        var meta = Table("SELECT code,expiry FROM stock_lots WHERE id=$l", ("l", lot)).Rows[0];
                        var inLedger = ChangeLots(product.Id, -qty, destination, (string)meta["code"], meta["expiry"] is DBNull ? null : (string)meta["expiry"], false, true);
                        RecordLotChanges(outMovement, null, inLedger);
                    }
                }
                Audit("stock_transferred", transfer + " | " + source + " -> " + destination);
                return transfer;
            });
        }
    }
    public long PostStockCount(long warehouse, IReadOnlyList<StockCountLine> lines, string reason, bool opening = false)
    {
        using (BeginSyncCommand("PostStockCount", new { warehouse, lines, reason, opening }))
        {
            Need("admin", "accountant"); Required(reason, "وصف الجرد");
            // Requires 1 to 10000 lines, each for a different lot, so no lot is counted twice in
            // one count.
            if (lines.Count == 0 || lines.Count > 10000 || lines.Select(l => l.LotId).Distinct().Count() != lines.Count)
                throw new BusinessException("أضف سطور جرد دون تكرار الدفعة.");
            return Atomic(() =>
            {
                CheckWarehouse(warehouse, true);
                var date = CheckDate(null);
                Execute("INSERT INTO stock_counts(date,user_id,warehouse_id,reason,opening) VALUES($t,$u,$w,$r,$o)", ("t", date), ("u", Need().Id), ("w", warehouse), ("r", reason), ("o", opening ? 1 : 0));
                var count = Id;
                // The checkpoint is the movement order just before the count's own movements.
                Execute("INSERT INTO stock_count_checkpoints(count_id,movement_id) VALUES($c,(SELECT COALESCE(MAX(record_order),0) FROM movements))", ("c", count));
                foreach (var line in lines)
                {
                    var lot = Table("SELECT product_id,qty,warehouse_id FROM stock_lots WHERE id=$l", ("l", line.LotId));
                    if (lot.Rows.Count == 0 || (long)lot.Rows[0]["warehouse_id"] != warehouse) throw new BusinessException("دفعة الجرد لا تنتمي للمستودع المحدد.");
                    var product = ProductById((long)lot.Rows[0]["product_id"]);
                    if (!product.IsStocked) throw new BusinessException("الخدمات والوصفات والمنتجات النصف مصنعة لا تدخل ضمن جرد الأرصدة المباشرة.");
                    // Counts must be between 0 and 1,000,000,000 with at most three decimals, so
                    // the value times 1000 below is a whole number.
                    if (line.Actual < 0 || line.Actual > 1_000_000_000 || decimal.Round(line.Actual, 3) != line.Actual || line.UnitCost < 0 || line.UnitCost > Money.Max) throw new BusinessException("الكمية المعدودة أو التكلفة غير صالحة.");
                    var oldQty = (long)lot.Rows[0]["qty"];
                    // Quantities are stored in thousandths. Example: counting 2.5 against a lot
                    // holding 2000 gives counted 2500 and delta 500, which at a unit cost of 12 is
                    // valued at 6.
                    var counted = Money.Round(line.Actual * 1000);
                    // An overflow throws rather than wrapping around.
                    var delta = checked(counted - oldQty);
                    Execute("INSERT INTO stock_count_lines(count_id,lot_id,expected,actual,cost) VALUES($c,$l,$e,$a,$k)", ("c", count), ("l", line.LotId), ("e", oldQty), ("a", counted), ("k", line.UnitCost.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                    // The count line is stored even when it matches the system quantity. Only
                    // differences create movements.
                    if (delta == 0) continue;
                    // Found stock is valued at the line's unit cost and missing stock at its cost
                    // out of stock; the difference goes to 6100, or to equity 3000 for an opening
                    // count.
                    var value = delta > 0 ? Money.Round(line.UnitCost * delta / 1000m) : -CostThrough(product, -delta);
                    var note = (opening ? "رصيد افتتاحي / جرد #" : "جرد #") + count + ": " + reason;
                    var offset = opening ? "3000" : "6100";
                    // A difference that values to zero still produces a movement, just without a
                    // journal.
                    long? journal = value == 0 ? null : Journal(date, note, "stock_count", null, value > 0
                        ? [new Posting("1300", value, 0), new Posting(offset, 0, value)]
                        : [new Posting(offset, -value, 0), new Posting("1300", 0, -value)]);
                    // The whole difference lands on the counted lot alone.
                    Movement(product, delta, value, journal, null, date, note, false, warehouse, overrideLots: new Dictionary<long, long> { [line.LotId] = delta });
                }
                Audit("stock_counted", count + " | " + warehouse);
                return count;
            });
        }
    }
    public DataTable LocationReconciliation()
    {
        Need("admin", "accountant");
        // For stock and raw products, compares the product-level stock with the sum of its lots
        // across all warehouses. It divides by 1000 to show units, so a nonzero difference column
        // means the two totals disagree.
        return Table("SELECT p.id AS 'الرقم',p.name AS 'الصنف',p.stock/1000.0 AS 'الرصيد العام',COALESCE(SUM(l.qty),0)/1000.0 AS 'مجموع المستودعات',(p.stock-COALESCE(SUM(l.qty),0))/1000.0 AS 'الفرق' FROM products p LEFT JOIN stock_lots l ON l.product_id=p.id WHERE p.kind IN('stock','raw') GROUP BY p.id ORDER BY p.name");
    }
    private static readonly byte[] BackupMagic = System.Text.Encoding.ASCII.GetBytes("MIZANB01");
    private static readonly HashSet<string> DecimalTextColumns = new(StringComparer.OrdinalIgnoreCase) { "last_cost", "factor", "unit_factor", "foreign_amount", "rate" };
    /// <summary>
    /// AsyncLocal keeps these values separate for each async flow, so concurrent commands do not
    /// see each other's values.
    /// </summary>
    private static readonly AsyncLocal<string?> SyncTimestamp = new();
    private static readonly AsyncLocal<string?> SyncDate = new();
    /// <summary>
    /// Names are compared with ordinal, case-sensitive matching. TransferStock and PostStockCount
    /// pass these same names to BeginSyncCommand.
    /// </summary>
    private static readonly HashSet<string> SyncAllowedMethods = new(StringComparer.Ordinal)
    {
        "SaveSaleDiscountPermission",
        "SaveProduct", "SaveContact", "SaveSettings", "AdjustStock",
        "ManualJournal", "ReverseJournal", "OpenShift", "CloseShift", "Hold", "DeleteHeld",
        "SaveWarehouse", "TransferStock", "PostStockCount", "PayDocument", "ReturnDocument",
        "CashMovement", "ClosePeriod", "PostDocument", "AddAccount", "SetTheme", "SetDollarRate",
        "SaveRecipe", "SaveRecipeProduct", "SaveReceiptPreferences", "RemoveProduct", "ImportProducts",
        "SetAllowNegativeStock", "SetShowPosCardPrices", "SetSidebarVisible", "RegisterAsset", "EditAsset",
        "PostDepreciation", "SaveUnit", "SaveBarcodes", "SavePriceList", "SetListPrice", "SetCurrencyRate",
        "SetSecondaryCurrency", "SetProductPosVisibility", "SavePosLayout",
        "DeleteDocument", "SaveJournalEntry", "SetProductSellingPrices"
    };
    private static readonly HashSet<string> SyncIdentityTables = new(StringComparer.Ordinal)
    {
        "users", "contacts", "products", "shifts", "documents", "document_lines",
        "sale_consumptions", "journals", "journal_lines", "movements", "payments", "returns", "held_sales",
        "stock_lots", "stock_lot_movements", "stock_counts", "stock_count_lines", "stock_transfers",
        "warehouses", "price_lists", "fixed_assets", "asset_depreciation", "manual_journal_entries"
    };
    private static readonly HashSet<string> SyncFinancialTables = new(StringComparer.Ordinal)
    {
        "documents", "document_lines", "sale_consumptions", "journals", "journal_lines", "movements",
        "payments", "returns", "return_line_analytics", "stock_lots", "stock_lot_movements", "products",
        "stock_counts", "stock_count_lines", "stock_transfers", "fixed_assets", "asset_depreciation",
        "recipe_components", "product_units", "product_barcodes", "product_prices", "contacts", "warehouses", "price_lists",
        "settings", "shifts", "held_sales", "accounts", "line_analytics", "deleted_document_requests",
        "stock_count_checkpoints", "currency_rates", "shift_cash_counts", "manual_journal_entries",
        "journal_line_details"
    };
    /// <summary>
    /// Required members must be set when the object is created and cannot change afterwards. The
    /// lists, dictionary and flags stay mutable while the command runs.
    /// </summary>
    private sealed class SyncCapture
    {
        public required string OperationId { get; init; }
        public required string Method { get; init; }
        public required string ArgumentsJson { get; init; }
        public required string CreatedAt { get; init; }
        public required string BusinessDate { get; init; }
        public required long Actor { get; init; }
        public required string ActorRole { get; init; }
        public string? ApplicationRequest { get; init; }
        public string? LanAuthorization { get; init; }
        public List<SyncIdAllocation> Allocations { get; } = [];
        public List<string> FinancialMutations { get; } = [];
        public Dictionary<string, long> RecordVersions { get; } = new(StringComparer.Ordinal);
        public string? AggregateKey { get; set; }
        public long ExpectedVersion { get; set; }
        public bool Persisted { get; set; }
        public bool HasMutation { get; set; }
    }
    private sealed class SyncScope(Store owner, bool active) : IDisposable
    {
        /// <summary>
        /// Scopes nest through a depth counter on the owner, and an inactive scope leaves the
        /// counter alone.
        /// </summary>
        public void Dispose()
        {
            if (!active) return;
            owner._syncScopeDepth--;
            // Only the outermost scope clears the capture, and only when no transaction is still
            // open.
            if (owner._syncScopeDepth == 0 && owner._tx == null) owner.ClearSyncCapture();
        }
    }
}
