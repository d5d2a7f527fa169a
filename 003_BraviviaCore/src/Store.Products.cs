/*
 * Stores product barcodes, price lists and per-unit prices in SQLite, works out selling prices
 * from them, imports products in bulk and removes products in batches. Public methods that write
 * open a BeginSyncCommand scope, check roles with Need, do their writes inside Atomic and end with
 * an Audit entry. The base list (id 1) price for a product's stock unit lives in products.price,
 * and every other price is a product_prices row keyed by product, unit and list;
 * ResolveSellingPrice falls back through these in a fixed order. Import runs in two steps:
 * PreviewProductImport checks every row and writes nothing, then ImportProducts writes the rows
 * and calls ImportUnits for each product.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
namespace Bravivia.Core;
public sealed partial class Store:IDisposable{
/// <summary>Reads all product barcodes in one query, grouped by product with the primary barcode first.</summary>
public IReadOnlyDictionary<long,IReadOnlyList<string>> ProductBarcodeIndex(){Need();return Table("SELECT product_id,barcode FROM product_barcodes ORDER BY is_primary DESC,barcode").Rows.Cast<DataRow>().GroupBy(r=>(long)r["product_id"]).ToDictionary(g=>g.Key,g=>(IReadOnlyList<string>)g.Select(r=>(string)r["barcode"]).ToArray());}
/// <summary>
/// A barcode already held by productId passes; only rows on a different product count. Over 100
/// characters is rejected before any query runs.
/// </summary>
void CheckBarcodeOwner(string barcode,long productId){if(barcode.Length>100)throw new BusinessException("الباركود طويل جدًا.");if(ScalarLong("SELECT COUNT(*) FROM product_barcodes WHERE barcode=$b AND product_id<>$p",("b",barcode),("p",productId))>0)throw new BusinessException("الباركود مستخدم لصنف آخر: "+barcode);}
/// <summary>
/// Clears the product's current primary row, then upserts the new one. ON CONFLICT(barcode) means
/// barcode is a unique key, and the upsert only flips is_primary, so an existing row keeps its
/// stored product_id. An empty barcode leaves the product with no primary row.
/// </summary>
void SyncPrimaryBarcode(long id,string barcode){Execute("DELETE FROM product_barcodes WHERE product_id=$p AND is_primary=1",("p",id));if(barcode.Length>0)Execute("INSERT INTO product_barcodes VALUES($b,$p,1) ON CONFLICT(barcode) DO UPDATE SET is_primary=1",("b",barcode),("p",id));}
/// <summary>
/// Entries are trimmed and blanks dropped before the checks, so "  " is ignored. At most 50 remain,
/// and duplicates are compared ordinally, so "a" and "A" are both allowed.
/// </summary>
public void SaveBarcodes(long productId,IReadOnlyList<string>additional){using var _=BeginSyncCommand(nameof(SaveBarcodes),new{productId,additional});Need("admin","accountant");var codes=additional.Select(s=>s.Trim()).Where(s=>s.Length>0).ToList();if(codes.Count>50||codes.Distinct(StringComparer.Ordinal).Count()!=codes.Count)throw new BusinessException("أدخل حتى 50 باركودًا دون تكرار.");
// Every code is checked before the delete, so a rejected code throws before any row changes. The
// product's own primary barcode is skipped to avoid a second row for a unique barcode: with codes
// ["A","B"] and primary "A", only B is inserted as additional.
Atomic(()=>{var p=ProductById(productId);foreach(var c in codes)CheckBarcodeOwner(c,productId);Execute("DELETE FROM product_barcodes WHERE product_id=$p AND is_primary=0",("p",productId));foreach(var c in codes.Where(c=>c!=p.Barcode))Execute("INSERT INTO product_barcodes VALUES($b,$p,0)",("b",c),("p",productId));Audit("product_barcodes_saved",productId.ToString(CultureInfo.InvariantCulture));return 0;});}
/// <summary>
/// The input is trimmed, and barcodes of inactive products are treated as not found.
/// </summary>
public long FindBarcode(string barcode){Need();var row=Scalar("SELECT b.product_id FROM product_barcodes b JOIN products p ON p.id=b.product_id WHERE b.barcode=$b AND p.active=1",("b",barcode.Trim()));return row is long id?id:throw new BusinessException("لم يتم العثور على الباركود أو الصنف مؤرشف.");}
/// <summary>
/// With activeOnly false, inactive lists are included. Ordering by id puts the base list first.
/// </summary>
public IReadOnlyList<NamedOption>PriceLists(bool activeOnly=true){Need();return Table("SELECT * FROM price_lists"+(activeOnly?" WHERE active=1":"")+" ORDER BY id").Rows.Cast<DataRow>().Select(r=>new NamedOption((long)r["id"],(string)r["name"],(long)r["active"]==1)).ToList();}
/// <summary>Creates or renames a named price list, preserving its prices and identity.</summary>
public long SavePriceList(long id,string name,bool active=true){using var _=BeginSyncCommand(nameof(SavePriceList),new{id,name,active});Need("admin");Required(name,"قائمة الأسعار");
// List 1 is the base list, which SellingPrice uses by default, so it may be renamed but not
// deactivated.
if(id==1&&!active)throw new BusinessException("لا يمكن إيقاف السعر الأساسي.");
// Id 0 creates a new list. Otherwise the update must touch exactly one row, or the id is reported
// as missing.
return Atomic(()=>{if(id==0){Execute("INSERT INTO price_lists(name,active) VALUES($n,$a)",("n",name.Trim()),("a",active?1:0));id=Id;}
else if(Execute("UPDATE price_lists SET name=$n,active=$a WHERE id=$id",("n",name.Trim()),("a",active?1:0),("id",id))!=1)throw new BusinessException("قائمة الأسعار غير موجودة.");
Audit("price_list_saved",name);return id;});}
/// <summary>Resolves the unit price for the given list and pricing option.</summary>
public long SellingPrice(long productId,string? unit=null,long listId=1){Need();var p=ProductById(productId);var u=unit==null?new ProductUnit(p.Unit,1m,false,false):Unit(productId,unit,false);if(ScalarLong("SELECT COUNT(*) FROM price_lists WHERE id=$id AND active=1",("id",listId))!=1)throw new BusinessException("قائمة الأسعار غير متاحة.");
// A null unit means the stock unit with factor 1. The list must exist and be active. The lambda
// returns null when no product_prices row matches, which makes ResolveSellingPrice move on to its
// next fallback.
return ResolveSellingPrice(p,u,listId,(name,list)=>Scalar("SELECT price FROM product_prices WHERE product_id=$p AND unit=$u AND list_id=$l",("p",productId),("u",name),("l",list))as long?);}
/// <summary>
/// Example: Price 1000, unit "box" with factor 12, list 2. A list-2 box price wins. Failing that, a
/// list-2 stock-unit price of 900 gives 900×12 = 10800. Failing that, a list-1 box price. Last
/// comes 1000×12 = 12000. For list 1 only the first and last steps apply.
/// </summary>
static long ResolveSellingPrice(Product p,ProductUnit u,long listId,Func<string,long,long?>priceAt)
{
    // Exact list/unit price first.
    if(priceAt(u.Name,listId) is long direct)return direct;
    // Exact named unit price; selected non-base lists may otherwise inherit the derived base price.
    if(listId!=1&&priceAt(p.Unit,listId) is long basePrice){long derived=Money.Round(basePrice*u.Factor);Money.Valid(derived);return derived;}
    // Otherwise the base list's unit price, then the product default.
    if(listId!=1&&priceAt(u.Name,1L) is long prior)return prior;
    // p.Price stands for the base-list stock-unit price, because SetListPrice and the import write
    // that price into products.price rather than into product_prices.
    long defaultPrice=Money.Round(p.Price*u.Factor);Money.Valid(defaultPrice);return defaultPrice;
}
/// <summary>Sets a unit's price in a price list; the base list's price for the stock unit is stored as the product default.</summary>
public void SetListPrice(long productId,string unit,long listId,long price){using var _=BeginSyncCommand(nameof(SetListPrice),new{productId,unit,listId,price});Need("admin");Money.Valid(price);Unit(productId,unit,false);if(!PriceLists(false).Any(l=>l.Id==listId))throw new BusinessException("قائمة الأسعار غير موجودة.");
// The base list plus the stock unit writes products.price and deletes any list-1 row that would
// otherwise win in ResolveSellingPrice's first step. Every other combination is upserted. Inactive
// lists may still be given prices.
Atomic(()=>{if(listId==1&&Unit(productId,unit,false).Name==ProductById(productId).Unit){Execute("UPDATE products SET price=$v WHERE id=$p",("v",price),("p",productId));Execute("DELETE FROM product_prices WHERE product_id=$p AND unit=$u AND list_id=1",("p",productId),("u",unit));}
else Execute("INSERT INTO product_prices VALUES($p,$u,$l,$v) ON CONFLICT(product_id,unit,list_id) DO UPDATE SET price=excluded.price",("p",productId),("u",unit),("l",listId),("v",price));
// The audit detail is "product | list | unit".
Audit("list_price_saved",productId+" | "+listId+" | "+unit);return 0;});}
/// <summary>
/// Each row is checked alone, and a BusinessException becomes that row's error instead of aborting
/// the preview, so the caller gets one result per row in input order. A row with a parse error set
/// in row.Error is reported without further checks. The barcodes and targets sets span the whole
/// file.
/// </summary>
public IReadOnlyList<ProductImportPreview>PreviewProductImport(IReadOnlyList<ProductImportRow>rows,bool updateExisting){Need("admin");if(rows.Count==0||rows.Count>10000)throw new BusinessException("عدد الأصناف غير صالح.");var result=new List<ProductImportPreview>();var barcodes=new HashSet<string>(StringComparer.Ordinal);var targets=new HashSet<long>();foreach(var row in rows){long target=0;string? error=row.Error;try{if(error!=null)throw new BusinessException(error);Required(row.Name,"الاسم");Required(row.Unit,"وحدة التخزين");if(row.Kind is not("stock" or "recipe" or "service" or "raw"))throw new BusinessException("نوع غير صالح.");Money.Valid(ImportMinor(row.Price));if(row.Kind=="service"&&row.Minimum!=0)throw new BusinessException("الحد الأدنى للخدمة يجب أن يكون صفرًا.");
// The minimum allows at most three decimals and is stored in thousandths on import: 2.5 is
// accepted, 2.0005 is rejected.
if(row.Minimum<0||row.Minimum>1000000||decimal.Round(row.Minimum,3)!=row.Minimum)throw new BusinessException("الحد الأدنى غير صالح.");
if(row.Category.Length>100||row.Unit.Length>50)throw new BusinessException("التصنيف أو الوحدة طويلة جدًا.");
// The codes are the primary barcode plus the pipe-separated extras: "X| Y ||Z" gives X, Y, Z. The
// limit of 51 is one primary plus the 50 extras that SaveBarcodes allows.
var codes=new[]{row.Barcode}.Concat(row.AdditionalBarcodes.Split('|',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries)).Where(c=>c.Length>0).ToList();if(codes.Count>51||codes.Distinct(StringComparer.Ordinal).Count()!=codes.Count)throw new BusinessException("باركودات الصنف مكررة أو كثيرة.");
// Because the barcodes set is shared, a code repeated in a later row fails that later row.
// Barcodes already in the database collect their owning products.
var existing=new HashSet<long>();foreach(var code in codes){if(code.Length>100||!barcodes.Add(code))throw new BusinessException("باركود مكرر في الملف أو طويل: "+code);if(Scalar("SELECT product_id FROM product_barcodes WHERE barcode=$b",("b",code))is long barcodeOwner)existing.Add(barcodeOwner);}
if(existing.Count>1)throw new BusinessException("الباركودات مرتبطة بأصناف مختلفة.");
// Exactly one owner makes the row an update of that product. This needs updateExisting, may happen
// once per file and must keep the stored unit and kind.
if(existing.Count==1){target=existing.Single();if(!updateExisting)throw new BusinessException("الصنف موجود؛ اختر تحديث الأصناف الموجودة.");if(!targets.Add(target))throw new BusinessException("الصنف نفسه مكرر في الملف.");var existingProduct=ProductById(target);if(existingProduct.Unit!=row.Unit||existingProduct.Kind!=row.Kind)throw new BusinessException("لا يغير الاستيراد وحدة التخزين أو نوع صنف موجود.");}
// A factor must be above zero, at most 1,000,000 and have at most nine decimals. An alias equal to
// the stock unit needs factor 1, and a recipe allows only the stock unit itself.
foreach(var (alias,factor) in new[]{(row.PurchaseUnit,row.PurchaseFactor),(row.SaleUnit,row.SaleFactor)})
 if(alias.Length>0){if(alias.Length>50||factor<=0||factor>1000000||decimal.Round(factor,9)!=factor||alias==row.Unit&&factor!=1||(row.Kind=="recipe"&&(alias!=row.Unit||factor!=1)))
  throw new BusinessException("وحدة التحويل أو عاملها غير صالح.");ValidateUnitConversion(row.Unit,alias,factor);}
// One name can hold only one factor, since product_units upserts on (product_id, name).
if(row.PurchaseUnit.Length>0&&row.PurchaseUnit.Equals(row.SaleUnit,StringComparison.OrdinalIgnoreCase)&&row.PurchaseFactor!=row.SaleFactor)throw new BusinessException("عامل الوحدة نفسها مختلف بين الشراء والبيع.");
// ImportUnits stores the sale price under the sale unit, so a price without a sale unit is
// rejected.
if(row.SalePrice is decimal salePrice){Money.Valid(ImportMinor(salePrice));if(row.SaleUnit.Length==0)throw new BusinessException("أدخل وحدة البيع عند تحديد سعرها.");}
if(row.PriceList.Length>200)throw new BusinessException("اسم قائمة الأسعار طويل.");
// Only an inactive list with this name is rejected. An unknown name passes, and ImportUnits
// creates it. Exceptions other than BusinessException are not caught and end the preview.
if(row.PriceList.Length>0&&PriceLists(false).Any(l=>l.Name.Equals(row.PriceList,StringComparison.OrdinalIgnoreCase)&&!l.Active))throw new BusinessException("قائمة الأسعار موقفة.");}catch(BusinessException e){error=e.Message;}
// A target of 0 means the row would create a new product.
result.Add(new ProductImportPreview(row,target,error));}return result;}
/// <summary>
/// An amount with more decimals than the base currency allows is rejected. With two minor digits,
/// 12.345 fails and 12.34 goes on to Money.Minor.
/// </summary>
long ImportMinor(decimal amount){int digits=CurrencyCatalog.Get(Currency).MinorDigits;if(decimal.Round(amount,digits)!=amount)throw new BusinessException("دقة السعر لا تتوافق مع العملة الأساسية.");long value=Money.Minor(amount,Currency);Money.Valid(value);return value;}
/// <summary>
/// This does not call the preview. It repeats the ownership checks itself, and an exception in any
/// row ends the whole Atomic call.
/// </summary>
public(int Created,int Updated)ImportProducts(IReadOnlyList<ProductImportRow>rows,bool updateExisting){using var _=BeginSyncCommand(nameof(ImportProducts),new{rows,updateExisting});Need("admin");
return Atomic(()=>{int created=0,updated=0;
foreach(var row in rows)
{
    var codes=new[]{row.Barcode}.Concat(row.AdditionalBarcodes.Split('|',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries)).Where(c=>c.Length>0).ToList();
    // Rows are handled in order within one Atomic call, so a barcode inserted by an earlier row is
    // found here and makes a later row an update.
    var existing=new HashSet<long>();foreach(var code in codes)if(Scalar("SELECT product_id FROM product_barcodes WHERE barcode=$b",("b",code))is long barcodeOwner)existing.Add(barcodeOwner);
    if(existing.Count>1)throw new BusinessException("الباركودات مرتبطة بأصناف مختلفة.");
    // A row with an existing owner is skipped without being counted when updateExisting is false.
    if(existing.Count==0)
    {
        // A blank primary barcode is stored as NULL. The minimum is stored in thousandths: 2.5
        // becomes 2500.
        Execute("INSERT INTO products(name,barcode,category,unit,price,minimum,active,kind) VALUES($n,$b,$c,$u,$p,$m,1,$k)",
            ("n",row.Name.Trim()),("b",row.Barcode.Trim().Length>0?row.Barcode.Trim():null),("c",row.Category.Trim()),("u",row.Unit.Trim()),("p",ImportMinor(row.Price)),("m",Money.Round(row.Minimum*1000)),("k",row.Kind));
        long product=Id;created++;
        // Only the code equal to the trimmed primary barcode gets is_primary 1.
        foreach(var c in codes)Execute("INSERT INTO product_barcodes VALUES($b,$p,$i)",("b",c),("p",product),("i",c==row.Barcode.Trim()?1:0));
        ImportUnits(product,row);
    }
    else if(updateExisting)
    {
        long product=existing.Single();var current=ProductById(product);if(current.Unit!=row.Unit||current.Kind!=row.Kind)throw new BusinessException("لا يغير الاستيراد وحدة التخزين أو نوع صنف موجود.");
        Execute("UPDATE products SET name=$n,category=$c,kind=$k,price=$p,minimum=$m WHERE id=$i",("n",row.Name.Trim()),("c",row.Category.Trim()),("k",row.Kind),("p",ImportMinor(row.Price)),("m",Money.Round(row.Minimum*1000)),("i",product));
        // The file's primary barcode replaces the old one, which stays as an additional barcode.
        if(row.Barcode.Trim().Length>0)Execute("UPDATE product_barcodes SET is_primary=0 WHERE product_id=$p",("p",product));
        foreach(var c in codes)
        {
            // A barcode that belongs to another product is never reassigned.
            var owner=Scalar("SELECT product_id FROM product_barcodes WHERE barcode=$b",("b",c));
            if(owner is long taken&&taken!=product)throw new BusinessException("الباركود مستخدم لصنف آخر: "+c);
            // A barcode this product already has keeps its row, and only its is_primary changes,
            // so old barcodes missing from the file stay attached.
            Execute("INSERT INTO product_barcodes VALUES($b,$p,$i) ON CONFLICT(barcode) DO UPDATE SET is_primary=excluded.is_primary",("b",c),("p",product),("i",c==row.Barcode.Trim()?1:0));
        }
        // The products row keeps the primary barcode too.
        if(row.Barcode.Trim().Length>0)Execute("UPDATE products SET barcode=$b WHERE id=$i",("b",row.Barcode.Trim()),("i",product));
        // Drops any base-list override for the stock unit, so the products.price set above is what
        // list 1 resolves to.
        Execute("DELETE FROM product_prices WHERE product_id=$p AND unit=$u AND list_id=1",("p",product),("u",row.Unit.Trim()));
        ImportUnits(product,row);updated++;
    }
}
// Skipped rows appear in neither count.
Audit("products_imported","created="+created+"; updated="+updated);return(created,updated);});}
/// <summary>
/// The stock unit, the file's purchase and sale units with their default flags, the sale price in
/// the named price list (the basic list when blank) and an empty default lot in every warehouse.
/// </summary>
void ImportUnits(long product,ProductImportRow row)
{
    EnsureUnits(product,row.Unit.Trim());
    // The purchase unit is handled before the sale unit. A blank alias adds no unit and leaves
    // that default flag unchanged.
    foreach(var (alias,factor,purchase) in new[]{(row.PurchaseUnit.Trim(),row.PurchaseFactor,true),(row.SaleUnit.Trim(),row.SaleFactor,false)})
    {
        if(alias.Length==0)continue;
        ValidateUnitConversion(row.Unit.Trim(),alias,factor);
        // The factor is written as an invariant-culture string, so 1.5 never becomes "1,5".
        Execute("INSERT INTO product_units(product_id,name,factor) VALUES($p,$a,$f) ON CONFLICT(product_id,name) DO UPDATE SET factor=excluded.factor",("p",product),("a",alias),("f",factor.ToString(CultureInfo.InvariantCulture)));
        var flag=purchase?"purchase_default":"sale_default";
        // All units lose the flag before the alias gets it, leaving one default per flag. If the
        // purchase and sale aliases are the same, that row carries both flags.
        Execute("UPDATE product_units SET "+flag+"=0 WHERE product_id=$p",("p",product));Execute("UPDATE product_units SET "+flag+"=1 WHERE product_id=$p AND name=$a",("p",product),("a",alias));
    }
    if(row.SalePrice is decimal salePrice)
    {
        long list=1;
        // The list name is matched case-insensitively among all lists, inactive ones included. An
        // unknown name creates a new active list, which later rows in the same import then reuse.
        if(row.PriceList.Trim().Length>0){if(PriceLists(false).FirstOrDefault(l=>l.Name.Equals(row.PriceList.Trim(),StringComparison.OrdinalIgnoreCase)) is {} named)list=named.Id;else{Execute("INSERT INTO price_lists(name,active) VALUES($n,1)",("n",row.PriceList.Trim()));list=Id;}}
        // Follows SetListPrice's rule: a base-list price for the stock unit goes into
        // products.price. Any other unit or list is upserted into product_prices.
        if(list==1&&row.SaleUnit.Trim().Equals(row.Unit.Trim(),StringComparison.OrdinalIgnoreCase))Execute("UPDATE products SET price=$v WHERE id=$p",("v",ImportMinor(salePrice)),("p",product));
        else Execute("INSERT INTO product_prices VALUES($p,$u,$l,$v) ON CONFLICT(product_id,unit,list_id) DO UPDATE SET price=excluded.price",("p",product),("u",row.SaleUnit.Trim()),("l",list),("v",ImportMinor(salePrice)));
    }
    // Only stock and raw products get lots. INSERT OR IGNORE keeps an update from failing on a lot
    // that already exists.
    if(row.Kind is "stock" or "raw")foreach(DataRow warehouse in Table("SELECT id FROM warehouses ORDER BY id").Rows)
        Execute("INSERT OR IGNORE INTO stock_lots(product_id,warehouse_id,code) VALUES($p,$w,'')",("p",product),("w",warehouse[0]));
}
/// <summary>Finds the price list of one of the two wholesale tiers by its English or Arabic
/// alias names; <c>null</c> when no such list exists.</summary>
long?TierList(int tier)
{
    // The names are tried in this order, so for tier 1 a list named "Price B" wins over
    // "Wholesale".
    var names=tier==1?new[]{"Price B","Wholesale","جملة"}:new[]{"Price A","Wholesale 2","جملة الجملة"};
    // Matched in memory, case-insensitively, rather than with SQLite's ASCII-only NOCASE collation.
    var lists=PriceLists(activeOnly:false);
    // List 1 is excluded, so the base list is never taken as a wholesale tier.
    foreach(var name in names)
        if(lists.FirstOrDefault(l=>l.Id!=1&&l.Name.Equals(name,StringComparison.OrdinalIgnoreCase))is{}match)return match.Id;
    return null;
}
/// <summary>Reads a product's three operator-facing selling prices; <c>null</c> wholesale tiers mean "not set".</summary>
public ProductSalePrices ProductSellingPrices(long productId)
{
    Need("admin","accountant");
    var product=ProductById(productId);
    long? Read(int tier)
    {
        // Only the stock-unit price in the tier's list is read. The result is null when the tier
        // has no list or no row.
        return TierList(tier) is long list&&Scalar("SELECT price FROM product_prices WHERE product_id=$p AND unit=$u AND list_id=$l",("p",productId),("u",product.Unit),("l",list))is long value?value:null;
    }
    // Retail is products.Price, the base-list price for the stock unit.
    return new(productId,product.Price,Read(1),Read(2));
}
void WriteTierPrice(long productId,string unit,int tier,long price)
{
    Money.Valid(price);
    // Ties the price to whatever list TierList finds, so a renamed list that still matches an
    // alias keeps its role.
    long? list=TierList(tier);
    if(list==null)
    {
        // No list for this tier yet: create it.
        Execute("INSERT INTO price_lists(name,active) VALUES($n,1)",("n",tier==1?"Wholesale":"Wholesale 2"));
        // The created list's name is one of TierList's aliases, so later calls find it.
        list=Id;
    }
    else if(!PriceLists(false).Single(l=>l.Id==list).Active)
        throw new BusinessException("Activate the wholesale price list before changing its prices.");
    // Only the stock unit passed in is written. Prices of other units in the tier list are left as
    // they are.
    Execute("INSERT INTO product_prices VALUES($p,$u,$l,$v) ON CONFLICT(product_id,unit,list_id) DO UPDATE SET price=excluded.price",("p",productId),("u",unit),("l",list.Value),("v",price));
}
/// <summary>Applies supplied pricing fields only: <c>null</c> fields are left untouched (partial dialog update).</summary>
void ApplyProductPricing(long productId,ProductPricing pricing)
{
    Need("admin","accountant");
    var product=ProductById(productId);
    if(pricing.Cost is decimal cost)
    {
        // Cost is kept only for products where IsStocked holds.
        if(!product.IsStocked)throw new BusinessException("Reference cost is only available for stocked products and raw materials. Recipe costs come from their ingredients.");
        if(cost<0||cost>Money.Max)throw new BusinessException("Invalid reference unit cost.");
        // Stored as an invariant-culture decimal string, not in minor units.
        Execute("UPDATE products SET last_cost=$c WHERE id=$p",("c",cost.ToString(CultureInfo.InvariantCulture)),("p",productId));
    }
    // Each tier is written only when supplied, so null leaves any existing tier price as it is.
    if(pricing.Wholesale is long wholesale)WriteTierPrice(productId,product.Unit,1,wholesale);
    if(pricing.Wholesale2 is long wholesale2)WriteTierPrice(productId,product.Unit,2,wholesale2);
}
/// <summary>Updates only the three dialog-owned selling prices; never touches cost or any other field.</summary>
public void SetProductSellingPrices(ProductSalePrices prices)
{
    using var _=BeginSyncCommand(nameof(SetProductSellingPrices),new{prices});
    // Retail is checked before the transaction starts. Wholesale values are checked later in
    // WriteTierPrice.
    Need("admin","accountant");Money.Valid(prices.Retail);
    Atomic(()=>{
        var product=ProductById(prices.ProductId);
        Execute("UPDATE products SET price=$v WHERE id=$p",("v",prices.Retail),("p",product.Id));
        // The base list holds the product's default price by construction; a retail change for the
        // default unit must update it, not leave a stale override behind.
        Execute("DELETE FROM product_prices WHERE product_id=$p AND unit=$u AND list_id=1",("p",product.Id),("u",product.Unit));
        // Cost is passed as null, so only the wholesale tiers are touched.
        ApplyProductPricing(product.Id,new(null,prices.Wholesale,prices.Wholesale2));
        Audit("product_selling_prices_saved",product.Id.ToString(CultureInfo.InvariantCulture));
        return 0;
    });
}
/// <summary>Read-only consequence preview for the selected archive/delete removal batch.</summary>
public ProductRemovalBatchInfo PreviewProductsRemoval(IReadOnlyCollection<long>ids)
{Need("admin","accountant");var clean=RemovalIds(ids);return Atomic(()=>{Need("admin","accountant");return PreviewProductsRemovalCore(clean);});}
/// <summary>
/// Previews every product row, whatever its active flag. The role is checked again inside Atomic.
/// </summary>
public ProductRemovalBatchInfo PreviewAllProductsRemoval()
{
    Need("admin","accountant");
    return Atomic(()=>{Need("admin","accountant");return PreviewProductsRemovalCore(Table("SELECT id FROM products ORDER BY id").Rows.Cast<DataRow>().Select(row=>(long)row[0]).ToArray());});
}
/// <summary>Archives or deletes a multi-product selection in one transaction; refuses to start while
/// another sync operation is in progress.</summary>
public ProductRemovalBatchInfo RemoveProducts(IReadOnlyCollection<long>ids,IReadOnlyCollection<long>?expectedArchivedIds=null)
{
    // The ids are checked and reduced to distinct, sorted values before any other step.
    Need("admin","accountant");var selected=RemovalIds(ids);
    // These are the ids the preview showed as archive. Null means none were expected.
    var expectedArchives=expectedArchivedIds==null?new HashSet<long>():expectedArchivedIds.ToHashSet();
    var selectedSet=selected.ToHashSet();
    // An expected archive outside the selection means the preview and the selection differ.
    if(expectedArchives.Any(id=>!selectedSet.Contains(id)))
        throw new BusinessException("معاينة الأرشفة لا تطابق الأصناف المحددة. أغلق المعاينة ثم راجع الاختيار مجددًا.");
    // The batch refuses to start while a sync capture, a sync scope or a replay is active.
    if(_syncCapture!=null||_syncScopeDepth!=0||_syncReplay)throw new BusinessException("تعذر بدء الحذف الجماعي أثناء عملية أخرى. أعد المحاولة بعد اكتمالها.");
    return Atomic(()=>{Need("admin","accountant");var preview=PreviewProductsRemovalCore(selected);var removed=new List<ProductRemovalInfo>(preview.Total);
        // Freshness gate: a preview row still marked "Archive" may have silently turned
        // directly-removable since (e.g. its last unit conversion was just deleted).
        // Such drift must fail closed rather than silently escalate one archive action
        // into a permanent delete across the whole batch.
        if(preview.Items.Any(item=>!item.Archive&&expectedArchives.Contains(item.Id)))
            throw new BusinessException("تغيّرت ارتباطات بعض الأصناف منذ المعاينة، وأصبح حذفها نهائيًا ممكنًا بدل أرشفتها. أغلق المعاينة وراجع الإجراءات مجددًا قبل التأكيد.");
        // Each product is removed and its sync transaction finished separately, and the capture is
        // cleared in finally even when RemoveProduct throws, which also ends the batch. The audit
        // line records the counts and the comma-joined ids.
        foreach(var item in preview.Items){try{removed.Add(RemoveProduct(item.Id));FinishSyncTransaction();}finally{ClearSyncCapture();}}var result=new ProductRemovalBatchInfo(removed.AsReadOnly());Audit("products_bulk_removed",string.Create(CultureInfo.InvariantCulture,$"count={result.Total}; deleted={result.DeleteCount}; archived={result.ArchiveCount}; ids={string.Join(',',removed.Select(item=>item.Id))}"));return result;});}
/// <summary>
/// Rejects null, empty or non-positive input, then removes duplicates and sorts ascending: {5,3,5}
/// gives [3,5].
/// </summary>
static long[]RemovalIds(IReadOnlyCollection<long>ids){if(ids==null||ids.Count==0||ids.Any(id=>id<=0))throw new BusinessException("اختر صنفًا واحدًا على الأقل بمعرّفات صالحة.");return ids.Distinct().Order().ToArray();}
}
