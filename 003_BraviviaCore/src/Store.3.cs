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
 /// The total is summed with checked arithmetic, so an overflow throws and the whole Atomic block
 /// rolls back instead of reporting a wrapped figure.
 /// </summary>
 public long PostDepreciation(string through,long? assetId=null){using(BeginSyncCommand("PostDepreciation",(through,assetId))){Need("admin","accountant");return Atomic(()=>{CheckDate(through);long amount=0;
 // If a due period falls inside the closed range, it is posted on the day after closed_through
 // instead of its due date. This keeps closed periods untouched while the entry text still shows
 // the real period and due date.
 foreach(var asset in FixedAssets().Where(a=>!assetId.HasValue||a.Id==assetId)){foreach(var p in DepreciationSchedule(asset.Id).Where(p=>!p.Posted&&string.CompareOrdinal(p.Due,through)<=0)){string boundary=Setting("closed_through");string posting=boundary.Length>0&&string.CompareOrdinal(p.Due,boundary)<=0?DateOnly.ParseExact(boundary,"yyyy-MM-dd",CultureInfo.InvariantCulture).AddDays(1).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture):p.Due;CheckDate(posting);
 long j=Journal(posting,$"إهلاك {asset.Name} — الفترة {p.Period} المستحقة {p.Due}","depreciation",null,new[]{new Posting(DepreciationExpense,p.Amount,0),new Posting(DepreciationContra,0,p.Amount)});
 // Recording the period with its journal id marks it as posted, so the next run's schedule leaves
 // it out and it is not booked twice.
 Execute("INSERT INTO asset_depreciation(asset_id,period,due,amount,journal_id) VALUES($a,$p,$d,$v,$j)",("a",asset.Id),("p",p.Period),("d",p.Due),("v",p.Amount),("j",j));amount=checked(amount+p.Amount);}}Audit("depreciation_posted",amount.ToString(CultureInfo.InvariantCulture));return amount;});}}
 public DataTable AssetHistory(long id){if(!FixedAssets().Any(a=>a.Id==id))throw new BusinessException("الأصل غير موجود.");
 // Only lines on the asset account and the depreciation contra account are shown. This covers the
 // acquisition entry plus every posted depreciation entry, so other legs of those journals do not
 // appear.
 return Table("SELECT j.id AS 'القيد',j.date AS 'التاريخ',j.description AS 'الوصف',l.debit AS 'مدين',l.credit AS 'دائن' FROM journals j JOIN journal_lines l ON l.journal_id=j.id AND l.account IN($a,$c) WHERE j.id=(SELECT acquisition_journal FROM fixed_assets WHERE id=$id) OR j.id IN(SELECT journal_id FROM asset_depreciation WHERE asset_id=$id) ORDER BY j.date,j.id",("a",AssetAccount),("c",DepreciationContra),("id",id));}
 /// <summary>
 /// The discount is spread on running totals, not line by line, so rounding never drifts and the
 /// line discounts always add up to exactly the requested amount. For gross {100,200,300} and a
 /// discount of 60, the cumulative discount is 10, 30 and 60, so the lines become 90, 180 and 270.
 /// A zero discount returns an unchanged copy. A negative discount, or one above the gross total,
 /// is rejected.
 /// </summary>
 static long[] ApplyFlatDiscount(IReadOnlyList<long> gross,long discount){long total=gross.Sum();if(discount<0||discount>total)throw new BusinessException("مبلغ الخصم يتجاوز قيمة الأصناف.");if(discount==0)return gross.ToArray();long[] result=new long[gross.Count];decimal running=0;long previous=0;
 // Each line gets its cumulative share minus the share already given out. Because the last step
 // reaches discount*total/total, the final cumulative value is always the whole discount.
 for(int i=0;i<gross.Count;i++){running+=gross[i];long cumulative=Money.Round(discount*running/total);result[i]=gross[i]-(cumulative-previous);previous=cumulative;}return result;}
 /// <summary>
 /// The expected password is the invoice date in invariant digits, ordered year, day, month.
 /// </summary>
 public static string InvoiceDeletionPassword(DateOnly date)=>date.ToString("yyyyddMM",CultureInfo.InvariantCulture);
 sealed record DeletionStock(long Product,long Stock,long Value,decimal Cost);
 /// <summary>
 /// This replays each affected product's full movement history in record order while skipping the
 /// invoice's own movements. It rebuilds the stock, value and cost the product would have without
 /// that invoice.
 /// </summary>
 List<DeletionStock> StockWithoutInvoice(long document){var result=new List<DeletionStock>();foreach(DataRow item in Table("SELECT DISTINCT product_id FROM movements WHERE document_id=$d",("d",document)).Rows){var product=ProductById((long)item[0]);long stock=0,value=0,requiredFifo=0;decimal cost=0;bool hasDocument=false;var movements=Table("SELECT m.*,COALESCE(j.source,'') source,COALESCE(d.number,m.reason) reference FROM movements m LEFT JOIN journals j ON j.id=m.journal_id LEFT JOIN documents d ON d.id=m.document_id WHERE m.product_id=$p ORDER BY m.record_order",("p",product.Id)).Rows.Cast<DataRow>().ToList();
 for(int i=0;i<movements.Count;i++){var movement=movements[i];BusinessException Dependent()=>new("لا يمكن حذف الفاتورة لأن حركة لاحقة للصنف «"+product.Name+"» تعتمد على مخزونها أو تكلفتها: "+movement["reference"]?.ToString()+". عالج الحركة اللاحقة أولًا.");
 // A stock_valuation row with zero quantity right after a movement is treated as that movement's
 // valuation adjustment and folded into it. Valuation rows are otherwise skipped during the
 // replay.
 long qty=(long)movement["qty"],moved=(long)movement["value"];string source=(string)movement["source"];long previousFifo=requiredFifo;requiredFifo+=qty;if(movement["document_id"] is long moveDoc&&moveDoc==document){hasDocument=true;continue;}long valuationAdjustment=source=="stock_valuation"?0:i+1<movements.Count&&(string)movements[i+1]["source"]=="stock_valuation"&&(long)movements[i+1]["qty"]==0?(long)movements[i+1]["value"]:0;if(source=="stock_valuation")continue;var state=product with{Stock=stock,Value=value,LastCost=cost,CostOverride=null};
 // After the invoice, a stock count that was based on a different running stock depends on the
 // invoice, so deletion is refused.
 if(hasDocument&&(source=="stock_count"||((string)movement["reason"]).StartsWith("جرد #",StringComparison.Ordinal))&&stock!=previousFifo)throw Dependent();
 // A later outflow must cost the same without the invoice. If the recomputed cost differs, that
 // sale used the invoice's stock or cost.
 if(hasDocument&&qty<0&&CostThrough(state,-qty)!=-moved)throw Dependent();
 long nextStock=checked(stock+qty),nextValue=checked(value+moved),correctValue=nextValue;
 // When stock crosses zero, value is rescaled. It goes to zero at zero stock. When an inflow
 // arrives while stock is negative, value is prorated either from the prior negative balance or
 // from the incoming lot, depending on which side nextStock ends on.
 if(qty!=0){if(nextStock==0)correctValue=0;else if(qty>0&&stock<0)correctValue=nextStock<0?Money.Round(value*(decimal)nextStock/stock):Money.Round(moved*(decimal)nextStock/qty);}
 if(hasDocument&&(correctValue-nextValue!=valuationAdjustment||(nextStock>0&&correctValue<0)||(nextStock<0&&correctValue>0)||(nextStock<0&&nextStock<requiredFifo&&!AllowNegativeStock)))throw Dependent();
 nextValue=checked(nextValue+valuationAdjustment);
 // Cost is kept per 1000 quantity units. A value of 500 for a stock of 2000 gives a cost of 250.
 if(qty>0&&nextStock>0)cost=nextValue*1000m/nextStock;else if(qty>0&&nextStock==0)cost=moved*1000m/qty;
 stock=nextStock;value=nextValue;}
 Money.Valid(Math.Abs(value),false);
 // Stock beyond 9e12, value left at zero stock, or value whose sign disagrees with stock means the
 // history cannot be replayed without changing later costs.
 if(Math.Abs(stock)>9_000_000_000_000||(stock==0&&value!=0)||(stock>0&&value<0)||(stock<0&&value>0))throw new BusinessException("تعذر حذف الفاتورة دون تغيير تكلفة حركات لاحقة للصنف: "+product.Name);
 result.Add(new DeletionStock(product.Id,stock,value,cost));}return result;}
 public void DeleteDocument(long id,string password,string reason){using(BeginSyncCommand("DeleteDocument",(id,reason))){
  Need("admin");InvoiceDeletionGuard.ValidatePassword(id,password,reason);
  InvoiceDeletionGuard.ValidateIntegrity(GetInvoice(id),SqlCounts());
  // The snapshot name carries the invoice id and a fresh GUID, so repeated deletions of the same
  // invoice never overwrite an earlier backup.
  string backup=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path)!,"Backups",
    System.IO.Path.GetFileNameWithoutExtension(Path)+"-before-invoice-delete-"+id+"-"+Guid.NewGuid().ToString("N")+".snapshot");
  // The snapshot is taken before the transaction starts, so a copy exists even if the deletion
  // later fails partway.
  Snapshot(backup);Atomic(()=>{
   // Once a sale is queued in the sync outbox, it may already be on the server. Deleting it
   // locally would split the two copies.
   var doc=Row("SELECT * FROM documents WHERE id=$id",("id",id));if((string)doc["kind"]=="sale"&& ScalarLong("SELECT COUNT(*) FROM sync_outbox WHERE table_name='documents' AND record_key=$k",("k",Invariant.Text(doc["number"])))>0)throw new BusinessException("لا يمكن حذف فاتورة بيع تمت مزامنتها مع الخادم.");
   CompleteApproval((long)doc["approval_id"]);
   string table=(string)doc["kind"]=="sale"?"sale_lines":"purchase_lines";
   // The purged_* rows record what the deleted invoice touched: products, weighed references, the
   // supplier invoice number and the paid amounts. INSERT OR IGNORE and ON CONFLICT keep repeated
   // deletions from failing on duplicates.
   Execute("INSERT OR IGNORE INTO purged_invoice_stock(product_id) SELECT product_id FROM movements WHERE document_id=$d",("d",id));
   Execute("INSERT OR IGNORE INTO purged_invoice_references(kind,value) SELECT DISTINCT $k,value FROM movements WHERE document_id=$d AND COALESCE(value,'')<>''",("k","weighted_ref"),("d",id));
   Execute("INSERT OR IGNORE INTO purged_invoice_references(kind,value) SELECT DISTINCT $k,b.weighed_ref FROM movements m JOIN batches b ON b.id=m.batch WHERE m.document_id=$d AND COALESCE(b.weighed_ref,'')<>''",("k","weighted_ref"),("d",id));
   if((string)doc["kind"]=="purchase")Execute("INSERT INTO purged_invoice_references(kind,value) VALUES($k,$v) ON CONFLICT DO NOTHING",("k","supplier_invoice"),("v",doc["supplier_invoice"]));
   // Paid amounts accumulate in one row, so several payments add up to a single total.
   foreach(DataRow pay in Table("SELECT amount FROM payments WHERE $d IN(sale_invoice,purchase_invoice)",("d",id)).Rows)Execute("INSERT INTO purged_invoice_references(kind,value) VALUES($k,$p) ON CONFLICT DO UPDATE SET value=purged_invoice_references.value+$p",("k","paid_operations"),("p",pay[0]));
   if((string)doc["kind"]=="sale"&&ScalarLong("SELECT COALESCE(SUM(amount),0) FROM payments WHERE sale_invoice=$d",("d",id))>0)Execute("INSERT INTO purged_invoice_references(kind,value) VALUES($k,'1') ON CONFLICT DO NOTHING",("k","prior_settlement"));
  foreach(DataRow row in Table("SELECT id,debited_invoice FROM payments WHERE sale_invoice=$d AND debited_invoice IS NOT NULL",("d",id)).Rows){InvoiceDeletionGuard.ValidatePaymentDetachment(1);Execute("UPDATE payments SET sale_invoice=NULL WHERE id=$i",("i",row[0]));Audit("payment_detached_before_invoice_delete","{\"payment\":"+row[0]+",\"invoice\":"+id+"}");}
  foreach(DataRow row in Table("SELECT id FROM payments WHERE purchase_invoice=$d",("d",id)).Rows){
   if(Table("SELECT j.id FROM journals j WHERE j.reference=$n AND j.source='payment' AND j.document_id IS NULL AND NOT EXISTS(SELECT 1 FROM payments x WHERE x.journal_id=j.id)",("n",row[0])).Rows.Count!=1)throw new BusinessException("لا يمكن حذف الفاتورة لأن حركة سداد مرتبطة بها غير صالحة للتحقق.");}
  // Purchases get no replayed stock. Their movements are reversed through compensating batches
  // further down.
  var replacementStock=(string)doc["kind"]=="sale"?StockWithoutInvoice(id):new List<DeletionStock>();
  if((string)doc["kind"]=="sale"){var pendingSales=new Dictionary<long,SaleStockRow>();foreach(DataRow item in Table("SELECT product_id,qty FROM sale_lines WHERE document_id=$d",("d",id)).Rows)SaleStockLedger.Add(pendingSales,(long)item[0],(long)item[1]);var repliedStock=replacementStock.ToDictionary(r=>r.Product);
   foreach(var target in pendingSales.Values){long signed=-target.Qty;
    var movements=Table("SELECT * FROM movements WHERE product_id=$p AND document_id=$d ORDER BY record_order",("p",target.Product),("d",id)).Rows.Cast<DataRow>().ToList();
    bool sourcePresent=repliedStock.ContainsKey(target.Product);bool valuationConsumed=SaleStockLedger.CanConsumeValuation(sourcePresent,signed);
    // The invoice's movement count must match the pattern its kind implies, including an optional
    // valuation pair, and one movement must carry exactly the sold quantity. Any other shape means
    // the rows were edited.
    int expected=movements.Count+(valuationConsumed?2:(sourcePresent?0:1));if(signed!=0)expected++;if(movements.Count!=expected||!movements.Any(m=>(long)m["qty"]==signed))throw new BusinessException("حركة المخزون مفقودة أو تغيرت؛ لا يمكن حذف الفاتورة بأمان.");
    // Remaining FIFO starts from the stock recorded on the invoice's last movement and is reduced
    // by each non-valuation movement.
    long originalSourceStock=(long)movements[^1]["stock"];long qty=0,value=0;long? valuedVersion=null;decimal lastCost=0;long remainingFifo=originalSourceStock;
    foreach(var move in valuationConsumed?movements.SkipLast(2):movements)
    {
     long n=(long)move["qty"],v=(long)move["value"];string source=(string)move["source"];
     if(source!="stock_valuation")remainingFifo=checked(remainingFifo-n);
     if(source!="stock_valuation"&& n>0&&((move["batch"]==DBNull.Value&&(valuedVersion==(long?)null))||(move["batch"]!=DBNull.Value&&ScalarLong("SELECT establishes_cost FROM batches WHERE id=$b",("b",move["batch"]))>0&&(valuedVersion==(long?)null||valuedVersion!=(long)move["batch"]))))valuedVersion=(long?)move["batch"];
     bool source9=AllowNegativeStock&&remainingFifo<0 ||(valuedVersion!=null&&ScalarLong("SELECT COUNT(*) FROM movements WHERE document_id=$d AND batch=$v",("d",id),("v",valuedVersion))>0);
     bool latest=qty+n==0;long? row=move["batch"]==DBNull.Value?null:(long)move["batch"];var bal=LotStock(target.Product,row);if(bal.n!=n||bal.v!=v||!source9)throw new BusinessException("حركة المخزون مفقودة أو تغيرت؛ لا يمكن حذف الفاتورة بأمان.");
     qty=checked(qty+n);value=checked(value+v);long correctValue=value;
     if(latest&&(SourceOppositeStock(target.Product,row)!=0))throw new BusinessException("لا يمكن حذف الفاتورة لأن حركة المخزون ليست آخر حركة لهذه الدفعة.");
     if(qty!=0){if(AllowNegativeStock){long delta=checked((long)move["stock"]-qty);correctValue=checked(value+(n==0?Math.Sign(qty)*(long)Math.Ceiling((decimal)Math.Abs(qty)*(delta-1)/delta):checked(delta*v/n)));}
      else{long sold=0;decimal? precise=null;foreach(var row2 in Table("SELECT * FROM movements WHERE product_id=$p AND batch IS NOT NULL AND (qty>0 OR source<>'stock_valuation') ORDER BY record_order",("p",target.Product)).Rows.Cast<DataRow>()){long q=(long)row2["qty"];if(row2["batch"]!=DBNull.Value&&(long)row2["batch"]==(long)move["batch"]){if(sold+q==qty)precise=v*1000m/n;break;}sold=checked(sold+q);}
       if(precise.HasValue)correctValue=value-(long)Math.Round(Math.Abs(qty)*precise.Value/1000m,MidpointRounding.AwayFromZero);}
      // Later synced sales/purchases may depend on the old reported cost. Keep the historical adjustment only when no later cost dependency exists.
      long dependents=ScalarLong("SELECT COUNT(*) FROM movements WHERE product_id=$p AND row_order>$o AND source NOT IN('sale','purchase','return','stock_valuation') AND value<>0",("p",target.Product),("o",move["row_order"]))
       +ScalarLong("SELECT COUNT(*) FROM movements WHERE product_id=$p AND row_order>$o AND COALESCE(source,'')<>'stock_valuation' AND COALESCE(value,0)<>0 AND (qty>0 OR batch IN(SELECT batch FROM movements WHERE document_id=$d))",("p",target.Product),("o",move["row_order"]),("d",id));
      // Cost per 1000 units follows the remaining quantity. When stock is exhausted, it falls back
      // to the movement's own unit cost.
      if(dependents>0&&latest&&correctValue!=value)throw new BusinessException("لا يمكن حذف الفاتورة لأن بيعات مزامنة لاحقة اعتمدت على تكلفة هذه الدفعة. عالج الحركات اللاحقة أولًا.");value=correctValue;lastCost=qty>0?value*1000m/qty:remainingFifo==0?v*1000m/n:lastCost;}}
    long replacement=repliedStock.Remove(target.Product,out var repliedStockRow)?Valuation.Next(1,0,qty,value,lastCost,null):0;if(replacement!=0)valuedVersion=null;
    if(Math.Abs(value)>9_000_000_000_000||(qty==0&&value!=0)||(qty>0&&value<0)||(qty<0&&value>0))throw new BusinessException("تعذر حذف الفاتورة دون تغيير تكلفة حركات لاحقة للصنف ذي الرقم "+target.Product);
    // The invoice movements are deleted before the return batch and the stock row are written, so
    // the product's stock reflects only the restored quantity.
    Execute("DELETE FROM movements WHERE product_id=$p AND document_id=$d",("p",target.Product),("d",id));
    if(valuedVersion!=null)Execute("UPDATE batches SET establishes_cost=0 WHERE id=$i",("i",valuedVersion));
    if(qty!=0)CreateBatch(target.Product,doc,Math.Abs(qty),Math.Abs(value),"return","استرجاع كمية الفاتورة المحذوفة");
    // This is an upsert, so a product with no stock row gets one, and an existing row is
    // overwritten with the recomputed quantity.
    Execute("INSERT INTO stock(product_id,qty,counted_at) VALUES($p,$q,$n) ON CONFLICT(product_id) DO UPDATE SET qty=excluded.qty,counted_at=excluded.counted_at",("p",target.Product),("q",qty),("n",Now));
    var product=ProductById(target.Product);
    // A positive replacement debits 1400 and credits 5000. A negative one does the reverse. The
    // entry is dated in the current open period.
    if(replacement!=0)Journal(CurrentOpenDate(),$"تسوية تكلفة {product.Name} لحذف الفاتورة #{doc["number"]}","return",null,new[]{new Posting(replacement<0?"5000":"1400",Math.Abs(replacement),0),new Posting(replacement<0?"1400":"5000",0,Math.Abs(replacement))});
    StockChanged(target.Product,signed,"return","حذف فاتورة #"+doc["number"],id);
   }}
   else foreach(DataRow m in Table("SELECT product_id,qty,value,unit,price,batch FROM movements WHERE document_id=$d",("d",id)).Rows){long p=(long)m[0];
    var line=Row("SELECT factor,cost FROM purchase_lines WHERE document_id=$d AND product_id=$p AND unit=$u AND price=$i LIMIT 1",("d",id),("p",p),("u",m[3]),("i",m[4]));
    CreateBatch(p,doc,(long)m[1],(long)m[2],"purchase_delete","حذف فاتورة #"+doc["number"],weight:InPackage(line["factor"],(long)m[1]),settings:PurchaseInvoiceBatchSettings((long)line["cost"],(long)m[5]));}
   foreach(DataRow r in Table("SELECT id,journal_id FROM returns WHERE document_id=$d",("d",id)).Rows)
    if((string)doc["kind"]!="sale"||Table("SELECT 1 FROM journals j WHERE j.id=$ordinary AND (j.source<>'sale' OR COALESCE(j.document_id,0)<>$d)",("ordinary",r[1]),("d",id)).Rows.Count>0)ReverseJournal((long)r[1]);else Execute("DELETE FROM journals WHERE id=$j",("j",r[1]));
   foreach(DataRow r in Table("SELECT id FROM returns WHERE document_id=$d",("d",id)).Rows){Execute("DELETE FROM return_lines WHERE return_id=$r",("r",r[0]));Execute("DELETE FROM returns WHERE id=$r",("r",r[0]));}
   // The payment is released from the invoice and its amount becomes its remaining credit plus
   // what this invoice used.
   foreach(DataRow r in Table("SELECT id,journal_id,debited_invoice,amount FROM payments WHERE $d IN(sale_invoice,purchase_invoice)",("d",id)).Rows){if(r[2]!=DBNull.Value)InvoiceDeletionGuard.ValidatePaymentDetachment(1);Execute("UPDATE payments SET sale_invoice=NULL,amount=credit_remaining+$used WHERE id=$p",("p",r[0]),("used",r[3]));}
   foreach(DataRow r in Table("SELECT p.id,p.journal_id,j.id ordinary FROM payments p LEFT JOIN journals j ON j.reference=p.id AND j.source='payment' AND j.document_id IS NULL WHERE p.purchase_invoice=$d",("d",id)).Rows)
    {if(r[2]==DBNull.Value)throw new BusinessException("لا يمكن حذف الفاتورة لأن حركة سداد مرتبطة بها غير صالحة للتحقق.");InvoiceDeletionGuard.ValidateLinkedPaymentDeletion(1);if((long)Row("SELECT amount FROM payments WHERE id=$p",("p",r[0]))["amount"]!=(long)ScalarLong("SELECT COALESCE(ABS(SUM(CASE WHEN l.account='1300' THEN l.debit-l.credit ELSE l.credit-l.debit END)),0) FROM journal_lines l WHERE l.journal_id=$j AND l.account IN('1300','2200')",("j",r[1])))throw new BusinessException("لا يمكن حذف الفاتورة لأن حركة سداد مرتبطة بها مقسومة على أكثر من جهة.");
     // Each other invoice this payment settled has its paid amount reduced, and its pending outbox
     // entries are dropped.
     foreach(DataRow apply in Table("SELECT * FROM payment_applications WHERE payment_id=$p",("p",r[0])).Rows){string invoiceId=Invariant.Text(apply["purchase_invoice"]);if(invoiceId!="#"&&invoiceId!="*"){var invoice=Row("SELECT number,contact_id FROM documents WHERE id=$d",("d",long.Parse(invoiceId,CultureInfo.InvariantCulture)));Execute("UPDATE documents SET paid_amount=paid_amount-$a WHERE id=$d",("a",apply["amount"]),("d",long.Parse(invoiceId,CultureInfo.InvariantCulture)));foreach(DataRow outbox in Table("SELECT id FROM sync_outbox WHERE table_name='documents' AND record_key=$i",("i",SyncKeys.Document(invoiceId,Invariant.Text(invoice["number"]),Invariant.Text(invoice["contact_id"])))).Rows)Execute("DELETE FROM sync_outbox WHERE id=$i",("i",outbox[0]));}Execute("DELETE FROM payment_applications WHERE id=$i",("i",apply["id"]));}
     ReverseJournal((long)r[1],replaceOrdinary:true,converted:true);}
   foreach(DataRow move in Table("SELECT id,source,batch,qty,value,product_id FROM movements WHERE document_id=$d",("d",id)).Rows){long source=(long)move["id"],batch=(long)move["batch"],qty=(long)move["qty"],value=(long)move["value"];string kind=(string)move["source"];
    if(kind=="sale"||kind=="purchase")continue;if(qty==0&&(long)move["value"]==0)continue;
    if(kind=="return")value=(long)Row("SELECT value FROM movements WHERE batch=$b AND qty<0 AND id<>$i",("b",batch),("i",source))["value"];
    else if(qty>0&&ScalarLong("SELECT COUNT(*) FROM movements WHERE batch=$b AND id<>$i",("b",batch),("i",move["id"]))>0)throw new BusinessException("لا يمكن حذف الفاتورة لأن حركاتها مستعملة في دفعة/مخزن آخر.");
    long other=ScalarLong("SELECT COUNT(*) FROM movements WHERE batch=$b AND id<>$i",("b",batch),("i",source));
    long remaining=ScalarLong("SELECT COALESCE(qty,0) FROM batch_balances WHERE batch=$b",("b",batch));
    if(other==0){if(remaining!=0)throw new BusinessException("لا يمكن حذف الفاتورة لأن الدفعة تغيرت.");}
    else{if(qty<=0||remaining+qty>(long)Row("SELECT qty FROM batches WHERE id=$b",("b",batch))["qty"])throw new BusinessException("لا يمكن حذف الفاتورة لأن كمية الدفعة تغيرت.");
     Execute("INSERT INTO batch_balances(batch,qty) VALUES($b,$q) ON CONFLICT(batch) DO UPDATE SET qty=excluded.qty",("b",batch),("q",remaining+qty));
     Execute("INSERT INTO batch_remaining_balances(batch,qty) VALUES($b,$q) ON CONFLICT(batch) DO UPDATE SET qty=excluded.qty",("b",batch),("q",remaining+qty));}
    bool latest=ScalarLong("SELECT COUNT(*) FROM movements WHERE stock_id=$s AND id>$i",("s",move["source"]),("i",move["id"]))==0;
    // The guarded UPDATE touches only rows whose stock and value still equal the removed amounts.
    // Later rows that fail this check abort the whole deletion.
    if(!latest)ScalarLong("UPDATE movements SET stock=stock-$q,value=value-$v WHERE id=$i AND stock=$q AND value=$v",("q",qty),("v",value),("i",move["id"]));
    foreach(DataRow after in Table("SELECT id,qty,value FROM movements WHERE stock_id=$s AND id>$i ORDER BY id",("s",move["source"]),("i",move["id"])).Rows){
     if(ScalarLong("UPDATE movements SET stock=stock-$q,value=value-$v WHERE id=$i AND stock=$q AND value=$v",("q",qty),("v",value),("i",after[0]))!=1)throw new BusinessException("لا يمكن حذف الفاتورة لأن حركة لاحقة في المخزن والدفعة تغيرت.");}
    // Warehouse totals are floored at zero so a subtraction never leaves negative quantity or
    // value.
    if(latest)Execute("UPDATE warehouse_stock SET qty=MAX(0,qty-$q),value=MAX(0,value-$v) WHERE warehouse=$w AND product_id=$p",
     ("q",qty),("v",value),("w",move["source"]),("p",move["product_id"]));}
   // Child rows are deleted before the document row, after every reversal above has read them.
   Execute($"DELETE FROM {table} WHERE document_id=$d",("d",id));Execute("DELETE FROM movements WHERE document_id=$d",("d",id));Execute("DELETE FROM journals WHERE document_id=$d",("d",id));Execute("DELETE FROM documents WHERE id=$d",("d",id));
   string deleted=(string)doc["kind"]+" رقم "+doc["number"];Audit("invoice_deleted",deleted+" — "+reason,"warning");
   return 0;
  });}
 }
 public DataTable InvoiceRegister(string kind,string from,string to,bool deleted=false,string?search=null,string?fromAt=null,string?beforeAt=null){var session=Need();
  if(kind!="sale"&&kind!="purchase")throw new BusinessException("نوع الفاتورة غير صالح.");
  if(kind=="purchase")Need("admin","accountant");
  InsightRange(from,to);InvoiceFilters.Range(fromAt,beforeAt);var result=Documents(kind,from,to,deleted);
  // Effective history time follows the posted invoice entry, so synchronized histories
  // are not mixed or hidden by local clock differences.
  var effective=Table("SELECT j.document_id,MIN(j.created) created FROM journals j JOIN documents d ON d.id=j.document_id AND d.date=j.date AND d.kind=j.source WHERE d.kind=$kind AND j.date BETWEEN $from AND $to AND j.posted=1 AND ($role<>'cashier' OR d.user_id=$actor) GROUP BY j.document_id",("kind",kind),("from",from),("to",to),("role",session.Role),("actor",session.Id)).Rows
   .Cast<DataRow>().ToDictionary(r=>(long)r[0],r=>r[1] as string);
  // Creation time comes from the earliest posted journal for the invoice. Invoices without one get
  // DBNull.
  result.Columns.Add("وقت الإنشاء");foreach(DataRow row in result.Rows)row["وقت الإنشاء"]=effective.GetValueOrDefault((long)row["الرقم"])??(object)DBNull.Value;
  // The order matters. A fully returned invoice shows as returned even though its net balance is
  // zero. Otherwise a zero remaining balance reads as paid before the unpaid and partial checks.
  result.Columns.Add("الحالة");foreach(DataRow row in result.Rows){long total=(long)row["الإجمالي"],returned=(long)row["المرتجع"],paid=(long)row["المدفوع"];row["الحالة"]=
   returned>0&&returned==total?"مرتجعة بالكامل":(total-returned-paid)==0?"مسددة":paid==0?"غير مسددة":"مسددة جزئيًا";}
  // Gross profit is revenue (4000) minus cost (5000) across sale and return journals. It is
  // computed only for roles allowed to see cost.
  if(kind=="sale"&&session.Role is "admin" or "accountant"){var profits=Table("SELECT j.document_id,SUM(CASE WHEN l.account IN('4000','5000') THEN l.credit-l.debit ELSE 0 END) profit\r\nFROM journals j JOIN journal_lines l ON l.journal_id=j.id JOIN documents d ON d.id=j.document_id\r\nWHERE d.kind='sale' AND d.date BETWEEN $f AND $t AND j.posted=1 AND j.source IN('sale','return')\r\nGROUP BY j.document_id",("f",from),("t",to)).Rows.Cast<DataRow>().ToDictionary(r=>(long)r[0],r=>(long)r[1]);
   result.Columns.Add("مجمل الربح",typeof(long));foreach(DataRow row in result.Rows)row["مجمل الربح"]=profits.GetValueOrDefault((long)row["الرقم"]);}
  return InvoiceFilters.Select(result,search,fromAt,beforeAt);
 }
 public InvoiceItemActivity InvoiceItems(string kind,string from,string to,string? category=null,bool groupByCategory=false)
 {
  var session=Need();
  if(kind!="sale"&&kind!="purchase")throw new BusinessException("نوع الفاتورة غير صالح.");
  if(kind=="purchase")Need("admin","accountant");
  InsightRange(from,to);
  var p=new[]{("k",(object)kind),("f",from),("t",to),("role",session.Role),("user",session.Id)};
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
ORDER BY e.date DESC,d.id DESC,e.is_return DESC,l.id",p);
  // Purchases and cashiers never receive cost, profit or the missing-cost note.
  if(kind=="purchase"||session.Role=="cashier")foreach(var column in new[]{"التكلفة","مجمل الربح","ملاحظة"})table.Columns.Remove(column);
  // Returns with no line analytics cannot be placed on item rows, so their total is reported
  // separately as unallocated.
  long unallocated=ScalarLong(@"SELECT COALESCE(SUM(r.total),0) FROM returns r JOIN documents d ON d.id=r.document_id
WHERE d.kind=$k AND d.deleted_at IS NULL AND r.date BETWEEN $f AND $t AND ($role<>'cashier' OR d.user_id=$user)
  AND NOT EXISTS(SELECT 1 FROM return_line_analytics a WHERE a.return_id=r.id)",p);
  var categories=table.Rows.Cast<DataRow>().Select(r=>(string)r["التصنيف"]).Distinct(StringComparer.Ordinal).OrderBy(x=>x,StringComparer.Ordinal).ToArray();
  return new(InvoiceItemReports.Select(table,category,groupByCategory),unallocated){Categories=categories};
 }
 /// <summary>
 /// Control accounts, the asset account and its contra are excluded, so manual entries cannot
 /// bypass the documents that maintain them.
 /// </summary>
 public bool IsManualJournalAccount(string code)=>code is not("1200"or"1300"or"1400"or"2100"or"2200")&&code!=AssetAccount&&code!=DepreciationContra;
 public DataTable JournalAccounts(){var all=Accounts();var result=all.Clone();foreach(DataRow row in all.Rows)if(IsManualJournalAccount((string)row["الحساب"]))result.ImportRow(row);return result;}
 public IReadOnlyList<JournalEntry> JournalDrafts(){Need("admin","accountant");return Table("SELECT * FROM manual_journal_entries WHERE journal_id IS NULL ORDER BY updated DESC,id DESC").Rows.Cast<DataRow>().Select(ReadJournalEntry).ToArray();}
 public JournalEntry GetJournalEntry(long id){Need("admin","accountant");var rows=Table("SELECT * FROM manual_journal_entries WHERE id=$id",("id",id));if(rows.Rows.Count!=1)throw new BusinessException("Journal draft not found.");return ReadJournalEntry(rows.Rows[0]);}
 static JournalEntry ReadJournalEntry(DataRow row)
 {
  long id=(long)row["id"],revision=(long)row["revision"];string date=(string)row["date"],description=(string)row["description"];
  // A null JSON payload reads as an empty line list.
  var lines=JsonSerializer.Deserialize<JournalEntryLine[]>((string)row["lines_json"])??Array.Empty<JournalEntryLine>();
  bool copy=(long)row["copy_description"]==1;long? journal=row["journal_id"] is DBNull?null:(long)row["journal_id"];
  return new(id,revision,date,description,lines,copy,journal,(long)row["total_debit"],(long)row["total_credit"]);
 }
 public JournalEntry SaveJournalEntry(long id,long revision,string date,string description,IReadOnlyList<JournalEntryLine> lines,bool copyDescription,bool post)
 {
  Need("admin","accountant");lines=lines?.ToArray()??throw new BusinessException("Journal rows are required.");
  using(BeginSyncCommand("SaveJournalEntry",(id,revision,date,description,lines,copyDescription,post)))
  {
   // New drafts (id 0) must have revision 0. A draft allows at most 500 rows and a 1000-character
   // description, and its date must be exactly yyyy-MM-dd.
   if(id<0||revision<0||id==0&&revision!=0||lines.Count>500||description is null||description.Length>1000||!DateOnly.TryParseExact(date,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out _))throw new BusinessException("Invalid journal date, description or rows.");
   return Atomic(()=>
   {
    // Posted entries are immutable. A revision mismatch means another device saved first, so the
    // save is refused rather than overwriting that version.
    if(id>0){var old=GetJournalEntry(id);if(old.JournalId!=null)throw new BusinessException("Posted journals cannot be edited. Reverse the journal to correct it.");if(old.Revision!=revision)throw new BusinessException("This draft changed on another device. Reload it before saving.");}
    var rates=CurrencyRates();
    var normalized=new List<(JournalEntryLine Line,Posting Posting)>();
    foreach(var line in lines){
     // The base currency must use a rate of exactly 1. Other currencies need a rate in (0, 1e9].
     if(line is null||line.Account is null||line.Note is null||line.Note.Length>1000||line.Currency is null||!rates.ContainsKey(line.Currency)||line.Rate<=0||line.Rate>1_000_000_000m||(line.Currency==Currency&&line.Rate!=1))throw new BusinessException("Choose an active currency and a positive exchange rate. The base currency rate must be 1.");
     if(line.Account.Length>0&&(!IsManualJournalAccount(line.Account)||ScalarLong("SELECT COUNT(*) FROM accounts WHERE code=$code",("code",line.Account))!=1))throw new BusinessException("Select an existing account allowed for manual journals.");
     // A row is either a debit or a credit, and its amounts must be finite, non-negative and
     // carry no more decimal places than the selected currency supports.
     if(line.Debit<0||line.Credit<0||(line.Debit>0&&line.Credit>0))throw new BusinessException("A row must contain a debit or a credit, not both.");
     long debit,credit;
     // Converting to minor units and back must return the same amount. Otherwise the amount has
     // more decimals than the currency allows.
     try{if(Money.Major(Money.Minor(line.Debit,line.Currency),line.Currency)!=line.Debit||Money.Major(Money.Minor(line.Credit,line.Currency),line.Currency)!=line.Credit)throw new BusinessException("The amount has more decimal places than its currency supports.");debit=Money.Convert(line.Debit,line.Currency,Currency,line.Rate);credit=Money.Convert(line.Credit,line.Currency,Currency,line.Rate);}
     catch(OverflowException){throw new BusinessException("The journal amount or exchange rate is too large.");}
     // When posting, a nonzero foreign amount that rounds to zero in the base currency is
     // rejected, because it would add a row with no effect.
     if(post&&(line.Debit>0||line.Credit>0)&&(line.Account.Length==0||debit==0&&credit==0))throw new BusinessException("Select an account and enter an amount with a nonzero base-currency value for every posting row.");
     normalized.Add((line,new(line.Account,debit,credit)));
    }
    // Totals are summed as decimal, so a large sum is checked against the 9e12 limit instead of
    // overflowing long.
    decimal totalDebit=normalized.Sum(x=>(decimal)x.Posting.Debit),totalCredit=normalized.Sum(x=>(decimal)x.Posting.Credit);
    if(totalDebit>9_000_000_000_000m||totalCredit>9_000_000_000_000m)throw new BusinessException("The journal total is too large.");
    // Balance is checked in base currency after conversion, and at least two nonzero rows are
    // required.
    if(post){Required(description,"الوصف");CheckDate(date);if(normalized.Count(x=>x.Posting.Debit>0||x.Posting.Credit>0)<2||totalDebit!=totalCredit)throw new BusinessException("The journal must have at least two rows and balance in the base currency before posting.");}
    // The lines are stored as entered, in their own currencies and rates, so reopening a draft
    // shows the original input.
    string json=JsonSerializer.Serialize(lines);
    // New drafts start at revision 1, and every update increments it. This is the value checked
    // for concurrent edits.
    if(id==0){Execute("INSERT INTO manual_journal_entries(revision,date,description,lines_json,copy_description,user_id,updated,total_debit,total_credit) VALUES(1,$date,$description,$lines,$copy,$user,$updated,$debit,$credit)",("date",date),("description",description.Trim()),("lines",json),("copy",copyDescription?1:0),("user",Need().Id),("updated",Now),("debit",(long)totalDebit),("credit",(long)totalCredit));id=Id;}
    else Execute("UPDATE manual_journal_entries SET revision=revision+1,date=$date,description=$description,lines_json=$lines,copy_description=$copy,updated=$updated,total_debit=$debit,total_credit=$credit WHERE id=$id",("date",date),("description",description.Trim()),("lines",json),("copy",copyDescription?1:0),("updated",Now),("debit",(long)totalDebit),("credit",(long)totalCredit),("id",id));
    // Only rows with a nonzero amount are posted. Linking the journal id marks the draft as posted
    // and blocks later edits.
    if(post){long journal=PostCurrencyJournal(date,description.Trim(),normalized.Where(x=>x.Posting.Debit>0||x.Posting.Credit>0).ToArray());Execute("UPDATE manual_journal_entries SET journal_id=$journal WHERE id=$id",("journal",journal),("id",id));}
    Audit(post?"manual_journal_posted":"manual_journal_draft",id.ToString(CultureInfo.InvariantCulture));
    return GetJournalEntry(id);
   });
  }
 }
}
