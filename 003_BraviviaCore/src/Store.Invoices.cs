/*
 * Handles several bookkeeping operations for the store. It posts due fixed-asset depreciation and
 * lists an asset's ledger history, and it spreads a flat discount across invoice lines. It deletes
 * an invoice only after replaying each affected product's stock history without it, and it builds
 * the sale and purchase invoice registers and the per-item activity report. It also saves, edits
 * and posts manual journal drafts. Each write runs inside BeginSyncCommand and Atomic after a role
 * check. Validation and refusals happen before the first change, so a failed call leaves nothing
 * half-written.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using ZXing;
#nullable enable
namespace Bravivia.Core;
public sealed partial class Store:IDisposable
{
 /// <summary>
 /// Picks each unposted schedule period due on or before `through`, comparing yyyy-MM-dd strings
 /// ordinally, which sorts them by date. A period that falls inside the closed range (on or before
 /// `closed_through`) is posted on the day after that boundary instead. The journal debits the
 /// depreciation expense account and credits the contra account. Inserting the asset_depreciation
 /// row records the period as done. The returned total uses checked addition, so an overflow throws
 /// and rolls back the whole batch.
 /// </summary>
 public long PostDepreciation(string through,long? assetId=null){using(BeginSyncCommand("PostDepreciation",new{through,assetId})){Need("admin","accountant");return Atomic(()=>{CheckDate(through);long amount=0;
 foreach(var asset in FixedAssets().Where(a=>!assetId.HasValue||a.Id==assetId)){foreach(var p in DepreciationSchedule(asset.Id).Where(p=>!p.Posted&&string.CompareOrdinal(p.Due,through)<=0)){string boundary=Setting("closed_through");string posting=boundary.Length>0&&string.CompareOrdinal(p.Due,boundary)<=0?DateOnly.ParseExact(boundary,"yyyy-MM-dd",CultureInfo.InvariantCulture).AddDays(1).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture):p.Due;CheckDate(posting);
 long j=Journal(posting,$"إهلاك {asset.Name} — الفترة {p.Period} المستحقة {p.Due}","depreciation",null,new[]{new Posting(DepreciationExpense,p.Amount,0),new Posting(DepreciationContra,0,p.Amount)});
 Execute("INSERT INTO asset_depreciation(asset_id,period,due,amount,journal_id) VALUES($a,$p,$d,$v,$j)",("a",asset.Id),("p",p.Period),("d",p.Due),("v",p.Amount),("j",j));amount=checked(amount+p.Amount);}}Audit("depreciation_posted",amount.ToString(CultureInfo.InvariantCulture));return amount;});}}
 /// <summary>
 /// Unknown ids are refused rather than yielding an empty table. The rows are the asset-account and
 /// contra-account lines from the acquisition journal and from every depreciation journal of the
 /// asset, in date order.
 /// </summary>
 public DataTable AssetHistory(long id){if(!FixedAssets().Any(a=>a.Id==id))throw new BusinessException("الأصل غير موجود.");
 return Table("SELECT j.id AS 'القيد',j.date AS 'التاريخ',j.description AS 'الوصف',l.debit AS 'مدين',l.credit AS 'دائن' FROM journals j JOIN journal_lines l ON l.journal_id=j.id AND l.account IN($a,$c) WHERE j.id=(SELECT acquisition_journal FROM fixed_assets WHERE id=$id) OR j.id IN(SELECT journal_id FROM asset_depreciation WHERE asset_id=$id) ORDER BY j.date,j.id",("a",AssetAccount),("c",DepreciationContra),("id",id));}
 /// <summary>
 /// Allocates the discount by cumulative share, so rounding errors do not pile up on one line. For
 /// example, gross [100,300] with discount 20 gives cumulative shares 5 then 20, so the results are
 /// [95,285]. On the last line running equals total, which makes the discounts sum exactly to
 /// `discount`. Because a discount above the total is rejected and zero returns early, a zero total
 /// never reaches the division.
 /// </summary>
 static long[] ApplyFlatDiscount(IReadOnlyList<long> gross,long discount){long total=gross.Sum();if(discount<0||discount>total)throw new BusinessException("مبلغ الخصم يتجاوز قيمة الأصناف.");if(discount==0)return gross.ToArray();long[] result=new long[gross.Count];decimal running=0;long previous=0;
 for(int i=0;i<gross.Count;i++){running+=gross[i];long cumulative=Money.Round(discount*running/total);result[i]=gross[i]-(cumulative-previous);previous=cumulative;}return result;}
 /// <summary>
 /// Formats the given date as year, then day, then month, with no separators.
 /// </summary>
 public static string InvoiceDeletionPassword(DateOnly date)=>date.ToString("yyyyddMM",CultureInfo.InvariantCulture);
 /// <summary>
 /// Replayed end state of one product with the invoice removed: quantity, total value and per-unit
 /// last cost.
 /// </summary>
 sealed record DeletionStock(long Product,long Stock,long Value,decimal Cost);
 /// <summary>
 /// For each product the document moved, replays the product's whole movement history in record
 /// order while skipping the document's own rows. It rebuilds stock, value and last cost as if the
 /// invoice had never existed. requiredFifo keeps the original running quantity, including the
 /// document's rows. Any movement after the document whose recorded outcome would differ under the
 /// replay raises Dependent, so nothing is deleted.
 /// </summary>
 List<DeletionStock> StockWithoutInvoice(long document){var result=new List<DeletionStock>();foreach(DataRow item in Table("SELECT DISTINCT product_id FROM movements WHERE document_id=$d",("d",document)).Rows){var product=ProductById((long)item[0]);long stock=0,value=0,requiredFifo=0;decimal cost=0;bool hasDocument=false;var movements=Table("SELECT m.*,COALESCE(j.source,'') source,COALESCE(d.number,m.reason) reference FROM movements m LEFT JOIN journals j ON j.id=m.journal_id LEFT JOIN documents d ON d.id=m.document_id WHERE m.product_id=$p ORDER BY m.record_order",("p",product.Id)).Rows.Cast<DataRow>().ToList();
 for(int i=0;i<movements.Count;i++){var movement=movements[i];BusinessException Dependent()=>new("لا يمكن حذف الفاتورة لأن حركة لاحقة للصنف «"+product.Name+"» تعتمد على مخزونها أو تكلفتها: "+movement["reference"]?.ToString()+". عالج الحركة اللاحقة أولًا.");
 // A stock_valuation row is skipped on its own. A zero-quantity one that directly follows a
 // movement is instead folded into that movement as its valuation adjustment.
 long qty=(long)movement["qty"],moved=(long)movement["value"];string source=(string)movement["source"];long previousFifo=requiredFifo;requiredFifo+=qty;if(movement["document_id"] is long moveDoc&&moveDoc==document){hasDocument=true;continue;}long valuationAdjustment=source=="stock_valuation"?0:i+1<movements.Count&&(string)movements[i+1]["source"]=="stock_valuation"&&(long)movements[i+1]["qty"]==0?(long)movements[i+1]["value"]:0;if(source=="stock_valuation")continue;var state=product with{Stock=stock,Value=value,LastCost=cost,CostOverride=null};
 // A stock count after the invoice recorded a quantity based on the original stock. If the
 // replayed stock no longer equals that original level, the count would be wrong.
 if(hasDocument&&(source=="stock_count"||((string)movement["reason"]).StartsWith("جرد #",StringComparison.Ordinal))&&stock!=previousFifo)throw Dependent();
 // An outgoing movement after the invoice must still cost exactly what was recorded when
 // recomputed from the replayed state.
 if(hasDocument&&qty<0&&CostThrough(state,-qty)!=-moved)throw Dependent();
 long nextStock=checked(stock+qty),nextValue=checked(value+moved),correctValue=nextValue;
 // Receiving into negative stock revalues the result. For example, stock -2 with value -20
 // receiving 5 worth 60 gives nextStock 3, so the correct value is round(60*3/5)=36.
 if(qty!=0){if(nextStock==0)correctValue=0;else if(qty>0&&stock<0)correctValue=nextStock<0?Money.Round(value*(decimal)nextStock/stock):Money.Round(moved*(decimal)nextStock/qty);}
 // The recorded adjustment must equal the replayed correction; in the example above that is
 // 36-40=-4. Value signs must match stock. Stock may not sink below its original level unless
 // negative stock is allowed.
 if(hasDocument&&(correctValue-nextValue!=valuationAdjustment||(nextStock>0&&correctValue<0)||(nextStock<0&&correctValue>0)||(nextStock<0&&nextStock<requiredFifo&&!AllowNegativeStock)))throw Dependent();
 nextValue=checked(nextValue+valuationAdjustment);
 // Quantities are stored in thousandths, as the item report divides them by 1000, so multiplying
 // by 1000 gives the cost per whole unit. For example, value 500 over stock 2000 gives 250.
 if(qty>0&&nextStock>0)cost=nextValue*1000m/nextStock;else if(qty>0&&nextStock==0)cost=moved*1000m/qty;
 stock=nextStock;value=nextValue;}
 Money.Valid(Math.Abs(value),false);
 // The final state must stay within the quantity bound, and its value must agree in sign with the
 // stock, with zero value at zero stock.
 if(Math.Abs(stock)>9_000_000_000_000||(stock==0&&value!=0)||(stock>0&&value<0)||(stock<0&&value>0))throw new BusinessException("تعذر حذف الفاتورة دون تغيير تكلفة حركات لاحقة للصنف: "+product.Name);
 result.Add(new DeletionStock(product.Id,stock,value,cost));}return result;}
 public void DeleteDocument(long id,string password,string reason){using(BeginSyncCommand("DeleteDocument",new{id,reason})){
  Need("admin");Required(reason,"سبب الحذف");
  // The deletion password is the day of deletion; a replay recomputes it from its business date.
  if(password!=InvoiceDeletionPassword(DateOnly.ParseExact(Today,"yyyy-MM-dd",CultureInfo.InvariantCulture)))throw new BusinessException("كلمة مرور حذف الفاتورة غير صحيحة.");
  // Writes the snapshot beside the database in a Backups folder, before the transaction starts. A
  // random GUID keeps repeated deletions of the same invoice from overwriting each other's file.
  string backup=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path)!,"Backups",
    System.IO.Path.GetFileNameWithoutExtension(Path)+"-before-invoice-delete-"+id+"-"+Guid.NewGuid().ToString("N")+".snapshot");
  Snapshot(backup);Atomic(()=>{
   var found=Table("SELECT * FROM documents WHERE id=$id",("id",id));if(found.Rows.Count!=1)throw new BusinessException("الفاتورة غير موجودة.");var doc=found.Rows[0];
   // A document already marked deleted is refused so it cannot be deleted a second time.
   if(doc["deleted_at"] is string)throw new BusinessException("الفاتورة محذوفة.");
   // Every product the invoice moved is replayed without it first; a later movement that relied on
   // its stock or cost refuses the deletion before anything changes.
   var replacementStock=StockWithoutInvoice(id);
   // Holds the id being deleted for the duration of the removal. The finally block resets it to 0
   // even when a statement throws.
   _deletingInvoiceId=id;
   try{
    // Lots give back exactly what the invoice's movements took from or added to them.
    foreach(DataRow lot in Table("SELECT lm.lot_id,SUM(lm.qty) qty FROM stock_lot_movements lm JOIN movements m ON m.id=lm.movement_id WHERE m.document_id=$d GROUP BY lm.lot_id",("d",id)).Rows)Execute("UPDATE stock_lots SET qty=qty-$q WHERE id=$l",("q",lot["qty"]),("l",lot["lot_id"]));
    // Lot movements go only after the lot quantities above have been summed from them, and before
    // the movements they point at.
    Execute("DELETE FROM stock_lot_movements WHERE movement_id IN(SELECT id FROM movements WHERE document_id=$d)",("d",id));
    Execute("DELETE FROM movements WHERE document_id=$d",("d",id));
    // Product rows take the replayed values computed before any deletion, rather than being
    // adjusted by subtraction.
    foreach(var stock in replacementStock)Execute("UPDATE products SET stock=$s,value=$v,last_cost=$c WHERE id=$p",("s",stock.Stock),("v",stock.Value),("c",stock.Cost.ToString(CultureInfo.InvariantCulture)),("p",stock.Product));
    // Child rows are deleted before the rows they reference, after every reversal above has read
    // them.
    Execute("DELETE FROM sale_consumptions WHERE line_id IN(SELECT id FROM document_lines WHERE document_id=$d)",("d",id));
    Execute("DELETE FROM return_line_analytics WHERE return_id IN(SELECT id FROM returns WHERE document_id=$d)",("d",id));
    Execute("DELETE FROM line_analytics WHERE line_id IN(SELECT id FROM document_lines WHERE document_id=$d)",("d",id));
    Execute("DELETE FROM returns WHERE document_id=$d",("d",id));
    Execute("DELETE FROM payments WHERE document_id=$d",("d",id));
    Execute("DELETE FROM journal_lines WHERE journal_id IN(SELECT id FROM journals WHERE document_id=$d)",("d",id));
    Execute("DELETE FROM journals WHERE document_id=$d",("d",id));
    Execute("DELETE FROM document_lines WHERE document_id=$d",("d",id));Execute("DELETE FROM documents WHERE id=$d",("d",id));
    // The request key stays as a tombstone, so the same submission can never post again.
    Execute("INSERT INTO deleted_document_requests(request_key,deleted_at) VALUES($k,$t)",("k",doc["request_key"]),("t",Now));
   }finally{_deletingInvoiceId=0;}
   // Atomic requires a return value, so the method returns 0 after recording the audit entry
   // inside the same transaction.
   Audit("invoice_deleted",(string)doc["kind"]+" رقم "+doc["number"]+" — "+reason);
   return 0;
  });}
 }
 /// <summary>
 /// Any signed-in user may list sales, but purchases need admin or accountant. Time-of-day filters
 /// and text search apply last, to the fully built table.
 /// </summary>
 public DataTable InvoiceRegister(string kind,string from,string to,bool deleted=false,string?search=null,string?fromAt=null,string?beforeAt=null){var session=Need();
  if(kind!="sale"&&kind!="purchase")throw new BusinessException("نوع الفاتورة غير صالح.");
  if(kind=="purchase")Need("admin","accountant");
  InsightRange(from,to);InvoiceFilters.Range(fromAt,beforeAt);var result=Documents(kind,from,to,deleted);
  // Effective history time follows the posted invoice entry, so synchronized histories
  // are not mixed or hidden by local clock differences.
  var effective=Table("SELECT j.document_id,MIN(j.created) created FROM journals j JOIN documents d ON d.id=j.document_id AND d.date=j.date AND d.kind=j.source WHERE d.kind=$kind AND j.date BETWEEN $from AND $to AND j.posted=1 AND ($role<>'cashier' OR d.user_id=$actor) GROUP BY j.document_id",("kind",kind),("from",from),("to",to),("role",session.Role),("actor",session.Id)).Rows
   .Cast<DataRow>().ToDictionary(r=>(long)r[0],r=>r[1] as string);
  // Documents with no matching posted journal get DBNull, not a missing key.
  result.Columns.Add("وقت الإنشاء");foreach(DataRow row in result.Rows)row["وقت الإنشاء"]=effective.GetValueOrDefault((long)row["الرقم"])??(object)DBNull.Value;
  // Full return is checked first, then zero outstanding. A zero-total invoice with no returns
  // therefore shows as paid. For example, total 100, returned 0 and paid 40 gives partially paid.
  result.Columns.Add("الحالة");foreach(DataRow row in result.Rows){long total=(long)row["الإجمالي"],returned=(long)row["المرتجع"],paid=(long)row["المدفوع"];row["الحالة"]=
   returned>0&&returned==total?"مرتجعة بالكامل":(total-returned-paid)==0?"مسددة":paid==0?"غير مسددة":"مسددة جزئيًا";}
  // Gross profit comes only from sale and return journals, as credit minus debit on accounts 4000
  // and 5000. Invoices without such journals show 0.
  if(kind=="sale"&&session.Role is "admin" or "accountant"){var profits=Table("SELECT j.document_id,SUM(CASE WHEN l.account IN('4000','5000') THEN l.credit-l.debit ELSE 0 END) profit\r\nFROM journals j JOIN journal_lines l ON l.journal_id=j.id JOIN documents d ON d.id=j.document_id\r\nWHERE d.kind='sale' AND d.date BETWEEN $f AND $t AND j.posted=1 AND j.source IN('sale','return')\r\nGROUP BY j.document_id",("f",from),("t",to)).Rows.Cast<DataRow>().ToDictionary(r=>(long)r[0],r=>(long)r[1]);
   result.Columns.Add("مجمل الربح",typeof(long));foreach(DataRow row in result.Rows)row["مجمل الربح"]=profits.GetValueOrDefault((long)row["الرقم"]);}
  return InvoiceFilters.Select(result,search,fromAt,beforeAt);
 }
 /// <summary>
 /// Lists each sold or purchased line, with returns as negated rows dated on the return. Cashiers
 /// only see their own invoices, and neither cashiers nor purchase reports get cost or profit
 /// columns.
 /// </summary>
 public InvoiceItemActivity InvoiceItems(string kind,string from,string to,string? category=null,bool groupByCategory=false)
 {
  var session=Need();
  if(kind!="sale"&&kind!="purchase")throw new BusinessException("نوع الفاتورة غير صالح.");
  if(kind=="purchase")Need("admin","accountant");
  InsightRange(from,to);
  var args=new[]{("k",(object)kind),("f",from),("t",to),("role",session.Role),("user",session.Id)};
  // Raw lines are authoritative. Historical invoice subtotals were proportionally rounded from
  // fractional quantities; display the exact per-item remeasurement instead of replaying that value.
  var table=Table(@"WITH activity AS(
  SELECT d.id document_id,l.id line_id,d.date date,0 is_return,l.qty qty,l.net net,l.tax tax,l.cost cost
  FROM documents d JOIN document_lines l ON l.document_id=d.id
  WHERE d.kind=$k AND d.deleted_at IS NULL AND d.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user)
  UNION ALL
  SELECT d.id,l.id,r.date,1,-a.qty,-a.net,-a.tax,-a.cost
  FROM returns r JOIN documents d ON d.id=r.document_id JOIN return_line_analytics a ON a.return_id=r.id
  JOIN document_lines l ON l.id=a.line_id
  WHERE d.kind=$k AND d.deleted_at IS NULL AND r.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user)
)
SELECT d.id AS 'الرقم',d.number AS 'الفاتورة',e.date AS 'التاريخ',
  CASE WHEN e.is_return=1 THEN 'مرتجع' WHEN d.kind='sale' THEN 'بيع' ELSE 'شراء' END AS 'الحركة',
  l.name AS 'الصنف',CASE a.category WHEN '' THEN 'غير مصنف' ELSE a.category END AS 'التصنيف',
  l.unit_name AS 'الوحدة',e.qty/1000.0/CAST(l.unit_factor AS REAL) AS 'الكمية',
  l.unit_price AS 'سعر الوحدة',e.net AS 'الصافي',e.tax AS 'الضريبة',e.net+e.tax AS 'الإجمالي',
  e.cost AS 'التكلفة',e.net-e.cost AS 'مجمل الربح',COALESCE(c.name,'نقدي') AS 'الجهة',w.name AS 'المستودع',
  CASE WHEN a.cost_known=0 THEN 'تكلفة مفقودة / صفرية — الربح تقديري' ELSE '' END AS 'ملاحظة'
FROM activity e JOIN documents d ON d.id=e.document_id JOIN document_lines l ON l.id=e.line_id
  JOIN line_analytics a ON a.line_id=l.id LEFT JOIN contacts c ON c.id=d.contact_id JOIN warehouses w ON w.id=d.warehouse_id
ORDER BY e.date DESC,d.id DESC,e.is_return DESC,l.id",args);
  if(kind=="purchase"||session.Role=="cashier")foreach(var column in new[]{"التكلفة","مجمل الربح","ملاحظة"})table.Columns.Remove(column);
  // Returns recorded without per-line analytics cannot be placed on any item row, so their total
  // is reported separately.
  long unallocated=ScalarLong(@"SELECT COALESCE(SUM(r.total),0) FROM returns r JOIN documents d ON d.id=r.document_id
WHERE d.kind=$k AND d.deleted_at IS NULL AND r.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user)
  AND NOT EXISTS(SELECT 1 FROM return_line_analytics a WHERE a.return_id=r.id)",args);
  // Categories come from the unfiltered table, so the picker still lists every category after one
  // is selected.
  var categories=table.Rows.Cast<DataRow>().Select(r=>(string)r["التصنيف"]).Distinct(StringComparer.Ordinal).OrderBy(x=>x,StringComparer.Ordinal).ToArray();
  return new(InvoiceItemReports.Select(table,category,groupByCategory),unallocated){Categories=categories};
 }
 /// <summary>
 /// Five fixed control codes, plus the fixed-asset and depreciation-contra accounts, are kept out
 /// of manual journals.
 /// </summary>
 public bool IsManualJournalAccount(string code)=>code is not("1200"or"1300"or"1400"or"2100"or"2200")&&code!=AssetAccount&&code!=DepreciationContra;
 public DataTable JournalAccounts(){var all=Accounts();var result=all.Clone();foreach(DataRow row in all.Rows)if(IsManualJournalAccount((string)row["الحساب"]))result.ImportRow(row);return result;}
 /// <summary>
 /// Drafts are the entries not yet linked to a journal, shown with the most recently updated first.
 /// </summary>
 public IReadOnlyList<JournalEntry> JournalDrafts(){Need("admin","accountant");return Table("SELECT * FROM manual_journal_entries WHERE journal_id IS NULL ORDER BY updated DESC,id DESC").Rows.Cast<DataRow>().Select(ReadJournalEntry).ToArray();}
 /// <summary>
 /// Unlike the other queries in this method group, this one throws unless exactly one row matches.
 /// </summary>
 public JournalEntry GetJournalEntry(long id){Need("admin","accountant");var rows=Table("SELECT * FROM manual_journal_entries WHERE id=$id",("id",id));if(rows.Rows.Count!=1)throw new BusinessException("Journal draft not found.");return ReadJournalEntry(rows.Rows[0]);}
 static JournalEntry ReadJournalEntry(DataRow row)
 {
  long id=(long)row["id"],revision=(long)row["revision"];string date=(string)row["date"],description=(string)row["description"];
  var lines=JsonSerializer.Deserialize<JournalEntryLine[]>((string)row["lines_json"])??Array.Empty<JournalEntryLine>();
  // A null journal_id means the entry is still an editable draft.
  bool copy=(long)row["copy_description"]==1;long? journal=row["journal_id"] is DBNull?null:(long)row["journal_id"];
  return new(id,revision,date,description,lines,copy,journal,(long)row["total_debit"],(long)row["total_credit"]);
 }
 public JournalEntry SaveJournalEntry(long id,long revision,string date,string description,IReadOnlyList<JournalEntryLine> lines,bool copyDescription,bool post)
 {
  // Lines are copied to an array before the sync command captures its arguments.
  Need("admin","accountant");lines=lines?.ToArray()??throw new BusinessException("Journal rows are required.");
  using(BeginSyncCommand("SaveJournalEntry",new{id,revision,date,description,lines,copyDescription,post}))
  {
   // Id 0 means a new draft and must come with revision 0. Drafts are limited to 500 rows, and the
   // description to 1000 characters.
   if(id<0||revision<0||id==0&&revision!=0||lines.Count>500||description is null||description.Length>1000||!DateOnly.TryParseExact(date,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out _))throw new BusinessException("Invalid journal date, description or rows.");
   return Atomic(()=>
   {
    // The revision works as an optimistic lock. A save based on an older read is refused, and a
    // linked entry can no longer be edited.
    if(id>0){var old=GetJournalEntry(id);if(old.JournalId!=null)throw new BusinessException("Posted journals cannot be edited. Reverse the journal to correct it.");if(old.Revision!=revision)throw new BusinessException("This draft changed on another device. Reload it before saving.");}
    var rates=CurrencyRates();
    var normalized=new List<(JournalEntryLine Line,Posting Posting)>();
    foreach(var line in lines){
     if(line is null||line.Account is null||line.Note is null||line.Note.Length>1000||line.Currency is null||!rates.ContainsKey(line.Currency)||line.Rate<=0||line.Rate>1_000_000_000m||(line.Currency==Currency&&line.Rate!=1))throw new BusinessException("Choose an active currency and a positive exchange rate. The base currency rate must be 1.");
     if(line.Account.Length>0&&(!IsManualJournalAccount(line.Account)||ScalarLong("SELECT COUNT(*) FROM accounts WHERE code=$code",("code",line.Account))!=1))throw new BusinessException("Select an existing account allowed for manual journals.");
     // A row is either a debit or a credit, and its amounts must be finite, non-negative and
     // carry no more decimal places than the selected currency supports.
     if(line.Debit<0||line.Credit<0||(line.Debit>0&&line.Credit>0))throw new BusinessException("A row must contain a debit or a credit, not both.");
     long debit,credit;
     // If converting an amount to minor units and back changes it, the amount has too many
     // decimals. Valid amounts are then converted to the base currency at the row's rate.
     try{if(Money.Major(Money.Minor(line.Debit,line.Currency),line.Currency)!=line.Debit||Money.Major(Money.Minor(line.Credit,line.Currency),line.Currency)!=line.Credit)throw new BusinessException("The amount has more decimal places than its currency supports.");debit=Money.Convert(line.Debit,line.Currency,Currency,line.Rate);credit=Money.Convert(line.Credit,line.Currency,Currency,line.Rate);}
     catch(OverflowException){throw new BusinessException("The journal amount or exchange rate is too large.");}
     // Empty rows are tolerated in drafts and dropped when posting. Any row that carries an amount
     // must name an account and be nonzero in the base currency.
     if(post&&(line.Debit>0||line.Credit>0)&&(line.Account.Length==0||debit==0&&credit==0))throw new BusinessException("Select an account and enter an amount with a nonzero base-currency value for every posting row.");
     normalized.Add((line,new(line.Account,debit,credit)));
    }
    // Totals are summed as decimal, so many large rows cannot overflow before the Money.Max check.
    decimal totalDebit=normalized.Sum(x=>(decimal)x.Posting.Debit),totalCredit=normalized.Sum(x=>(decimal)x.Posting.Credit);
    if(totalDebit>Money.Max||totalCredit>Money.Max)throw new BusinessException("The journal total is too large.");
    if(post){Required(description,"الوصف");CheckDate(date);if(normalized.Count(x=>x.Posting.Debit>0||x.Posting.Credit>0)<2||totalDebit!=totalCredit)throw new BusinessException("The journal must have at least two rows and balance in the base currency before posting.");}
    // The JSON keeps the rows as entered, in their own currencies. Only the stored totals are in
    // the base currency.
    string json=JsonSerializer.Serialize(lines);
    if(id==0){Execute("INSERT INTO manual_journal_entries(revision,date,description,lines_json,copy_description,user_id,updated,total_debit,total_credit) VALUES(1,$date,$description,$lines,$copy,$user,$updated,$debit,$credit)",("date",date),("description",description.Trim()),("lines",json),("copy",copyDescription?1:0),("user",Need().Id),("updated",Now),("debit",(long)totalDebit),("credit",(long)totalCredit));id=Id;}
    else Execute("UPDATE manual_journal_entries SET revision=revision+1,date=$date,description=$description,lines_json=$lines,copy_description=$copy,updated=$updated,total_debit=$debit,total_credit=$credit WHERE id=$id",("date",date),("description",description.Trim()),("lines",json),("copy",copyDescription?1:0),("updated",Now),("debit",(long)totalDebit),("credit",(long)totalCredit),("id",id));
    // Linking journal_id turns the draft into a posted entry, which drops it from JournalDrafts
    // and blocks further edits.
    if(post){long journal=PostCurrencyJournal(date,description.Trim(),normalized.Where(x=>x.Posting.Debit>0||x.Posting.Credit>0).ToArray());Execute("UPDATE manual_journal_entries SET journal_id=$journal WHERE id=$id",("journal",journal),("id",id));}
    Audit(post?"manual_journal_posted":"manual_journal_draft",id.ToString(CultureInfo.InvariantCulture));
    return GetJournalEntry(id);
   });
  }
 }
}
