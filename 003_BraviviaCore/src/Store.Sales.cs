/*
 * Posts sale and purchase documents. It validates a cart and its payments, prices each product
 * group with discount and tax, and then, inside one Atomic call, writes the document, its lines,
 * consumption and analytics rows, a journal, stock movements and payment rows. A SHA-256
 * fingerprint stored with the request key turns a resubmission into a return of the existing id. A
 * different request under the same key, or a deleted key, is rejected instead. Tenders turns
 * payments into signed base-currency amounts that both the journal and RecordPayment use.
 * ReadDocument limits cashiers to their own documents and hides line cost; the payment and return
 * listings call GetDocument first as an access check.
 */
using System.Globalization;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Bravivia.Core;

public sealed partial class Store
{
    /// <summary>
    /// Returns one tender per payment, in order, with change as a negative amount. For example,
    /// cash 10000 with change 2000 gives +10000 and -2000, so their sum is what was actually kept.
    /// </summary>
    private IReadOnlyList<Tender> Tenders(IReadOnlyList<Payment> payments)
    {
        if (payments.Count > 20) throw new BusinessException("عدد الدفعات كبير جدًا.");
        var tenders = payments.Select(p =>
        {
            // Rounding to the currency's minor digits must leave the amount unchanged, so an
            // amount with too many decimals (1.005 in a two-digit currency) is rejected rather
            // than silently rounded.
            if (p.Method is not ("cash" or "card") || p.Amount <= 0 || decimal.Round(p.Amount, CurrencyCatalog.Get(p.Currency).MinorDigits) != p.Amount) throw new BusinessException("قيمة الدفع أو طريقة الدفع غير صالحة.");
            if (p.IsChange && p.Method != "cash") throw new BusinessException("رد الباقي نقدي فقط.");
            // A cashier must use exactly the value CurrencyRate returns for that currency; other
            // roles may pass any rate.
            if (Need([]).Role == "cashier" && p.Rate != CurrencyRate(p.Currency)) throw new BusinessException("تعديل سعر الصرف يتطلب صلاحية المدير أو المحاسب.");
            // The payment owns its historical rate; base receipts, till and
            // earned-credit guards follow that transaction rate, not its
            // current operator rate.
            var converted = Money.Convert(p.Amount, p.Currency, Currency, p.Rate);
            Money.Valid(converted, true);
            return new Tender(p, p.IsChange ? -converted : converted);
        }).ToList();
        // Change can only come out of cash received. For example, card 5000 plus cash 1000 with
        // change 1500 is rejected because 1500 exceeds 1000.
        if (tenders.Where(t => t.Amount < 0).Sum(t => -t.Amount) > tenders.Where(t => t.Amount > 0 && t.Payment.Method == "cash").Sum(t => t.Amount)) throw new BusinessException("الباقي النقدي يتجاوز النقد المقبوض.");
        return tenders;
    }
    /// <summary>
    /// Writes one payments row. The base amount is multiplied by sign, so purchase rows are stored
    /// negative. foreign_amount also flips for change, so a sale change of 2000 is stored as -2000
    /// in both columns.
    /// </summary>
    private void RecordPayment(long? document, long journal, long? shift, Tender tender,string date,int sign)
    {
        var p=tender.Payment;
        Execute("INSERT INTO payments(document_id,journal_id,shift_id,method,amount,currency,foreign_amount,rate,date,is_change) VALUES($d,$j,$s,$m,$a,$c,$f,$r,$t,$change)",("d",document),("j",journal),("s",shift),("m",p.Method),("a",tender.Amount*sign),("c",p.Currency),("f",(p.Amount*sign*(p.IsChange?-1:1)).ToString(CultureInfo.InvariantCulture)),("r",p.Rate.ToString(CultureInfo.InvariantCulture)),("t",date),("change",p.IsChange?1:0));
    }
    public long PostDocument(string kind,IReadOnlyList<CartLine> lines,IReadOnlyList<Payment> payments,long? contactId=null,int discountBps=0,string? date=null,string note="",string? requestKey=null,long? heldId=null,long warehouseId=1,IReadOnlyList<ProductSalePrices>? sellingPrices=null,long flatDiscount=0)
    {
        // The receipt identity becomes the future canonical synchronisation key;
        // replaying the same browser submission must therefore be idempotent.
        if (SyncIdentitiesEnabled) { date ??= Today; requestKey ??= Guid.NewGuid().ToString("N"); }
        // flatDiscount is left out of the sync payload when it is zero, so payloads without a flat
        // discount keep their earlier shape.
        using var sync=BeginSyncCommand(nameof(PostDocument),flatDiscount!=0?new{kind,lines,payments,contactId,discountBps,date,note,requestKey,heldId,warehouseId,sellingPrices,flatDiscount}:(object)new{kind,lines,payments,contactId,discountBps,date,note,requestKey,heldId,warehouseId,sellingPrices});
        // This runs before the kind check, so any kind other than "sale" is authorised as a
        // purchase and then rejected on the next line.
        var user=kind=="sale"?Need("admin","cashier"):Need("admin","accountant");
        if(kind is not("sale"or"purchase")||lines.Count==0||lines.Count>500) throw new BusinessException("الفاتورة فارغة أو نوعها غير صالح.");
        // The percentage discount is 0..10000 bps and the flat discount is non-negative. The two
        // cannot be combined, and purchases accept neither.
        if (discountBps is < 0 or > 10000 || flatDiscount < 0 || (flatDiscount>0 && discountBps>0) || (kind=="purchase" && (discountBps!=0 || flatDiscount!=0))) throw new BusinessException("الخصم غير صالح.");
        // A generated key can never match an earlier document, so only callers that send their own
        // key get replay protection.
        requestKey??=Guid.NewGuid().ToString("N");Required(requestKey,"معرف العملية");
        // A non-default warehouse or line attributes join the fingerprint; otherwise the historical payload shape is kept byte-for-byte.
        var fingerprintSource=warehouseId!=1||lines.Any(l=>l.Unit is not null||l.BatchCode is not null||l.Expiry is not null||l.PriceListId!=1)
            ?JsonSerializer.Serialize(new{kind,lines,payments,contactId,discountBps,date,note,heldId,warehouseId})
            :JsonSerializer.Serialize(new{kind,lines=lines.Select(l=>new{l.ProductId,l.Quantity,l.Price}),payments,contactId,discountBps,date,note,heldId});
        // Selling-price updates are accepted only on purchases, for at most 500 distinct products
        // that all appear in the lines. They are wrapped into the fingerprint so that a replay
        // with different prices conflicts.
        if(sellingPrices is{Count:>0}){if(kind!="purchase"||sellingPrices.Count>500||sellingPrices.Select(p=>p.ProductId).Distinct().Count()!=sellingPrices.Count||sellingPrices.Any(p=>!lines.Any(l=>l.ProductId==p.ProductId))) throw new BusinessException("Selling price updates must belong to distinct purchased products.");fingerprintSource=JsonSerializer.Serialize(new{command=fingerprintSource,sellingPrices});}
        if(flatDiscount>0)fingerprintSource=JsonSerializer.Serialize(new{command=fingerprintSource,flatDiscount});
        // The request key is not part of the fingerprint source, so the same cart sent under two
        // keys yields two documents with equal fingerprints.
        var fingerprint=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprintSource)));
        return Atomic(() =>
        {
            // Reusing the same request key for a different request must remain
            // an explicit integrity conflict, never a replay of another document.
            var existing = Table("SELECT id,fingerprint FROM documents WHERE request_key=$k", ("k", requestKey));
            if (existing.Rows.Count > 0)
            {
                if ((string)existing.Rows[0]["fingerprint"] != fingerprint) throw new BusinessException("معرف العملية مستخدم لطلب مختلف.");
                // A replay returns the stored id without re-running any of the checks or writes
                // below.
                return (long)existing.Rows[0]["id"];
            }
            // The tombstone is a durable never-reuse decision: a deleted request is never recreated.
            if (ScalarLong("SELECT COUNT(*) FROM deleted_document_requests WHERE request_key=$k",("k",requestKey))>0) throw new BusinessException("هذه العملية حُذفت. ابدأ فاتورة جديدة.");
            // day, not the raw date argument, is what the document, journal, movements and
            // payments are stamped with.
            var day = CheckDate(date); CheckWarehouse(warehouseId,true);
            // The current open shift is read inside this transaction; a sale
            // cannot be posted without one.
            long? shift = CurrentShift;
            if (kind == "sale" && shift == null) throw new BusinessException("افتح الصندوق قبل البيع.");
            if (kind=="sale")RequireSaleDiscount(discountBps,flatDiscount);
            // The contact must exist as a customer for a sale or as a supplier for a purchase.
            if (contactId != null && ScalarLong("SELECT COUNT(*) FROM contacts WHERE id=$i AND kind=$k", ("i", contactId), ("k", kind == "sale" ? "customer" : "supplier")) != 1) throw new BusinessException("جهة الاتصال لا تتوافق مع الفاتورة.");
            var prepared = new List<Prepared>();
            // Throws a FormatException if the tax_bps setting is not an integer.
            int taxBps = int.Parse(Setting("tax_bps"), CultureInfo.InvariantCulture);
            // Repeated lines for one product collapse into one prepared line, and the first line's
            // unit, price list, batch and expiry stand for the whole group.
            foreach (var group in lines.GroupBy(l => l.ProductId))
            {
                var product = ProductById(group.Key);
                if(!product.Active) throw new BusinessException("الصنف "+product.Name+" غير نشط.");
                if (kind == "purchase" && !product.IsStocked) throw new BusinessException(product.Kind=="service"?"الخدمة تُباع دون شراء مخزون.":"اشترِ مكونات الصنف المحضّر، وليس الوصفة نفسها.");
                ValidateGroup(group);
                var first = group.First();
                var measured = first.Unit is null ? new ProductUnit(product.Unit, 1, false, false) : Unit(product.Id, first.Unit);
                // Lines without an explicit price take their price-list price, and the group must
                // resolve to a single price.
                var prices=group.Select(l=>l.Price??SellingPrice(product.Id,l.Unit,l.PriceListId)).Distinct().ToList();
                if(prices.Count!=1) throw new BusinessException("كرر الصنف بسعر واحد في الفاتورة.");
                var saleUnitPrice=prices[0]; Money.Valid(saleUnitPrice);
                // Selling away from the price-list price requires an administrator.
                if(kind=="sale" && saleUnitPrice!=SellingPrice(product.Id,first.Unit,first.PriceListId)) Need("admin");
                if (kind == "purchase" && group.Any(l=>!l.Price.HasValue)) throw new BusinessException("أدخل تكلفة الشراء.");
                // Each line's quantity is converted on its own only so that a bad unit or quantity
                // fails here; the results are discarded.
                foreach(var l in group) BaseQuantity(product.Id,l.Quantity,l.Unit);
                var quantity=Money.Quantity(group.Sum(l=>l.Quantity));
                var baseQuantity=BaseQuantity(product.Id,group.Sum(l=>l.Quantity),first.Unit);
                // The stock check applies only to stocked products on sales, and only when
                // negative stock is not allowed.
                if (kind == "sale" && !AllowNegativeStock && product.IsStocked && baseQuantity > AvailableStock(product.Id,warehouseId,false)) throw new BusinessException("المخزون المتاح في المستودع لا يكفي للصنف: " + product.Name);
                // Quantities are in thousandths, and the discount is in basis points. For example,
                // price 2500, quantity 2000 (two units) and 1000 bps give 2500*2*0.9 = 4500. At a
                // tax_bps of 1500, the `var tax` statement below then adds 675.
                var net = Money.Round((decimal)saleUnitPrice * quantity / 1000m * (10000 - discountBps) / 10000m);
                var tax = Money.Round((decimal)(net * taxBps) / 10000);
                // A purchase line's cost is its net; sale lines start at zero and are passed
                // through PrepareSaleStock afterwards.
                var cost = kind == "sale" ? 0L : net;
                // Without a batch code but with an expiry, the lot code becomes "EXP-" followed by
                // the expiry text.
                prepared.Add(new Prepared(product, baseQuantity, saleUnitPrice, net, tax, cost, measured.Name, measured.Factor, first.BatchCode ?? (first.Expiry is null ? null : "EXP-" + first.Expiry), first.Expiry));
            }
            if (flatDiscount>0)
            {
                var discounted=ApplyFlatDiscount(prepared.Select(p=>p.Net).ToArray(),flatDiscount);
                // After ApplyFlatDiscount spreads the amount over the line nets, each line's tax
                // is recomputed from its discounted net so that tax follows the reduced base.
                prepared=prepared.Select((line,i)=>line with{Net=discounted[i],Tax=Money.Round((decimal)(discounted[i]*taxBps)/10000)}).ToList();
            }
            if(kind=="sale") prepared=PrepareSaleStock(prepared,warehouseId);
            var subtotal = prepared.Sum(l => l.Net);
            var taxTotal = prepared.Sum(l => l.Tax);
            // The checked addition throws on overflow instead of wrapping.
            var total = checked(subtotal + taxTotal);
            Money.Valid(total, true);
            var tenders=Tenders(payments);
            var paid = tenders.Sum(t=>t.Amount);
            // Payments above the total are refused; any change has to be entered as a change
            // payment instead.
            if(paid>total) throw new BusinessException("الدفعات تتجاوز الإجمالي. أدخل المبلغ المقبوض بعد إعادة الباقي.");
            Money.Valid(paid,false);
            // When change is given, the payments must settle the total exactly, so the remaining
            // balance is zero.
            if(tenders.Any(t=>t.Payment.IsChange) && paid!=total) throw new BusinessException("دفعة تتضمن باقيًا يجب أن تسدد المستحق كاملًا.");
            var remaining = total - paid;
            // For example, a total of 5175 with 5000 paid leaves 175, which requires a contact.
            if (remaining > 0 && contactId is null) throw new BusinessException("اختر عميلًا أو موردًا للفاتورة الآجلة.");
            if (kind == "sale" && remaining > 0)
            {
                // outstanding sums total-returned-paid over every document of this contact. If it
                // is 900 against a limit of 1000, a new balance of 175 is refused.
                var outstanding=ScalarLong("SELECT COALESCE(SUM(total-returned-paid),0) FROM documents WHERE contact_id=$id",("id",contactId));
                var limit=ScalarLong("SELECT credit_limit FROM contacts WHERE id=$id",("id",contactId));
                if(outstanding+remaining>limit) throw new BusinessException("الفاتورة تتجاوز حد ائتمان العميل.");
            }

            var id = SyncIdentitiesEnabled ? AllocateSyncId("documents") :
                Math.Max(ScalarLong("SELECT COALESCE(MAX(id),0) FROM documents"), long.Parse(Setting("document_high_water"), CultureInfo.InvariantCulture)) + 1;
            // D6 pads the id, so id 42 on a sale becomes "S-000042".
            var number = (kind == "sale" ? "S" : "P") + "-" + id.ToString("D6", CultureInfo.InvariantCulture);
            Execute("UPDATE settings SET value=$v WHERE key='document_high_water'", ("v", id.ToString(CultureInfo.InvariantCulture)));
            Execute("INSERT INTO documents(id,number,kind,date,contact_id,user_id,shift_id,net,tax,total,paid,note,request_key,fingerprint) VALUES($id,$n,$k,$d,$c,$u,$s,$e,$t,$v,$p,$o,$r,$f)", ("id", id), ("n", number), ("k", kind), ("d", day), ("c", contactId), ("u", user.Id), ("s", shift), ("e", subtotal), ("t", taxTotal), ("v", total), ("p", paid), ("o", note), ("r", requestKey), ("f", fingerprint));
            Execute("UPDATE documents SET warehouse_id=$w WHERE id=$id",("w",warehouseId),("id",id));
            // Each line keeps its ordered consumption rows, so every input
            // that paid the exit stays recorded against the line.
            foreach (var line in prepared)
            {
                Execute("INSERT INTO document_lines(document_id,product_id,name,qty,unit_price,net,tax,cost,is_recipe) VALUES($d,$p,$n,$q,$u,$e,$t,$c,$r)", ("d", id), ("p", line.Product.Id), ("n", line.Product.Name), ("q", line.Quantity), ("u", line.Price), ("e", line.Net), ("t", line.Tax), ("c", line.Cost), ("r", line.Product.Kind == "recipe" ? 1 : 0));
                var lineId=Id;
                foreach(var item in line.Consumed) Execute("INSERT INTO sale_consumptions(line_id,product_id,qty,cost) VALUES($l,$p,$q,$c)",("l",lineId),("p",item.ProductId),("q",item.Quantity),("c",item.Cost));
                Execute("UPDATE document_lines SET unit_name=$u,unit_factor=$f,lot_code=$b,expiry=$e WHERE id=$id",("u",line.Unit),("f",line.Factor.ToString(CultureInfo.InvariantCulture)),("b",line.BatchCode),("e",line.Expiry),("id",lineId));
                // The line id is kept on the prepared record so that the stock movements below can
                // reference their line.
                line.LineId=lineId;
                // A missing historical source basis is an explicitly unknown
                // margin, never a displayable zero. A committed direct source
                // has complete component coverage; sale evidence additionally
                // requires positive cost for every consumed input.
                Execute("INSERT INTO line_analytics VALUES($l,$c,$k,$d,$known)",("l",lineId),("c",line.Product.Category),("k",line.Product.Kind),("d",Math.Max(0,Money.Round((decimal)line.Price*line.Quantity/1000m/line.Factor)-line.Net)),("known",kind=="purchase"||line.Product.Kind=="service"||line.Consumed.All(c=>ProductById(c.ProductId).UnitCost>0)?1:0));
            }
            var journalLines = new List<Posting>();
            // Cash tenders post to 1100 and all others to 1120. A sale tender is a debit and a
            // purchase tender a credit, and a negative (change) amount moves to the opposite side.
            foreach (var t in tenders)
            {
                var amount=kind=="sale"?t.Amount:-t.Amount;
                journalLines.Add(new(t.Payment.Method == "cash" ? "1100" : "1120",Math.Max(0,amount),Math.Max(0,-amount)));
            }
            if (kind == "sale")
            {
                // The tenders sum to paid and remaining equals total minus paid, so the debits
                // equal subtotal plus tax, matching the credits. The cost pair then balances on
                // its own.
                journalLines.Add(new("1200", remaining, 0, contactId));
                journalLines.Add(new("4000", 0, subtotal));
                journalLines.Add(new("2200", 0, taxTotal));
                var cost = prepared.Sum(l => l.Cost);
                journalLines.Add(new("5000", cost, 0));
                journalLines.Add(new("1300", 0, cost));
            }
            else
            {
                journalLines.Add(new("1300", subtotal, 0));
                journalLines.Add(new("1400", taxTotal, 0));
                // Here the debits are subtotal plus tax, and the credits are the tenders plus
                // remaining.
                journalLines.Add(new("2100", 0, remaining, contactId));
            }
            // The journal id returned here links the stock movements and the payment rows to this
            // posting.
            var journal = Journal(day, (kind == "sale" ? "بيع" : "شراء") + " " + number, kind, id, journalLines);
            foreach (var line in prepared)
                if (kind == "sale")
                {
                    // A sale removes stock for each consumed input, with negative quantity and
                    // cost. A recipe line labels the movements with the recipe name.
                    foreach(var item in line.Consumed)
                        Movement(ProductById(item.ProductId),-item.Quantity,-item.Cost,journal,id,day,line.Product.Kind=="recipe"?"تحضير: "+line.Product.Name:"بيع",true,warehouseId,null,null,line.LineId);
                }
                else
                    Movement(line.Product, line.Quantity, line.Cost, journal, id, day, "شراء", false, warehouseId, line.BatchCode, line.Expiry, line.LineId, null, null, false, true);
            // The local GL asset is the payment's net amount; foreign cash or
            // card value remains item metadata rather than separate double-entry
            // fiction. This preserves single-currency balance integrity while
            // still giving closing counts indexed per currency.
            foreach (var t in tenders) RecordPayment(id,journal,shift,t,day,kind=="sale"?1:-1);
            // The held order must be cleared explicitly and only by its owner;
            // affecting zero rows is a stale-client error.
            if(heldId!=null&&Execute("DELETE FROM held_sales WHERE id=$id AND user_id=$u",("id",heldId),("u",user.Id))!=1) throw new BusinessException("الطلب المعلق غير موجود.");
            // Selling prices change only after the purchase has posted.
            if(sellingPrices is not null)foreach(var price in sellingPrices)SetProductSellingPrices(price);
            Audit(kind + "_posted", number);
            return id;
        });
    }
    /// <summary>
    /// Passes collection as false, so a cashier can open only documents they posted.
    /// </summary>
    public Document GetDocument(long id) => ReadDocument(id, false);
    private Document ReadDocument(long id,bool collection)
    {
        // Non-cashiers see every document, and cashiers see their own unless collection is set.
        // Deleted documents are still returned, with deleted_at filled.
        var user=Need(); var d=Table("SELECT d.*,COALESCE(c.name,'نقدي') contact,u.username,u.name user_name FROM documents d LEFT JOIN contacts c ON c.id=d.contact_id JOIN users u ON u.id=d.user_id WHERE d.id=$id AND ($r<>'cashier' OR d.user_id=$u OR $collection=1)",("id",id),("r",user.Role),("u",user.Id),("collection",collection?1:0));
        if (d.Rows.Count == 0) throw new BusinessException("الفاتورة غير موجودة.");
        var r = d.Rows[0];
        // Lines come back in insertion order.
        var lines = Table("SELECT * FROM document_lines WHERE document_id=$id ORDER BY id", ("id", id)).Rows.Cast<DataRow>().Select(l => new DocumentLine((long)l["id"], (long)l["product_id"], (string)l["name"], (long)l["qty"], (long)l["net"], (long)l["tax"],
            // A counter may explain a receipt but must never inherit supplier
            // cost. Gross profit is management analysis, not ordinary till data.
            user.Role == "cashier" ? 0 : (long)l["cost"], (long)l["returned_qty"], (long)l["is_recipe"] == 1,
            (long)l["unit_price"], (string)l["unit_name"], decimal.Parse((string)l["unit_factor"], CultureInfo.InvariantCulture), l["lot_code"] is DBNull ? null : (string)l["lot_code"], l["expiry"] is DBNull ? null : (string)l["expiry"])).ToList();
        return new(id, (string)r["number"], (string)r["kind"], (string)r["date"], (string)r["contact"], (long)r["total"], (long)r["paid"], (long)r["returned"], (string)r["username"], lines, (string)r["note"], (string)r["user_name"],(long)r["warehouse_id"],r["deleted_at"] as string);
    }
    public DataTable DocumentPayments(long id)
    {
        // Called only for its effect: it throws when the document is missing or is not visible to
        // this user.
        GetDocument(id);
        // Amounts are returned as stored, so change rows and purchase rows show as negative.
        return Table("SELECT date AS 'التاريخ',CASE WHEN is_change=1 THEN 'الباقي النقدي' WHEN method='cash' THEN 'نقدي' ELSE 'بطاقة / بنك' END AS 'الطريقة',currency AS 'العملة',foreign_amount AS 'مبلغ الدفع',rate AS 'سعر الصرف',amount AS 'بالعملة الأساسية' FROM payments WHERE document_id=$id ORDER BY id",("id",id));
    }
    public DataTable DocumentReturns(long id)
    {
        // The same visibility check applies before the return history is listed.
        GetDocument(id);
        return Table("SELECT date AS 'التاريخ',total AS 'الإجمالي',reason AS 'السبب',journal_id AS 'القيد' FROM returns WHERE document_id=$id ORDER BY id",("id",id));
    }
}
