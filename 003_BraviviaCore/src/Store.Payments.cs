/*
 * Posts document payments, returns and manual cash movements as balanced journal entries, closes
 * accounting periods, sets user PINs, and maintains warehouses and stock lots. Each mutating
 * method opens a sync-command or identity-change scope, checks role and arguments first, then runs
 * its database writes inside Atomic so that journal, document totals, payment rows and audit
 * commit together. Payments and returns build a posting list, pass it to Journal, then adjust the
 * document's paid and returned columns and call RecordPayment with a sign taken from the document
 * kind. Stock lots are keyed by product, warehouse and code, and a new warehouse gets one lot per
 * stock or raw product.
 */
using System.Data;
namespace Bravivia.Core;

public sealed partial class Store : IDisposable
{
    public long PayDocument(long documentId, IReadOnlyList<Payment> payments)
    {
        using var sync = BeginSyncCommand(nameof(PayDocument), new { documentId, payments });
        RequireCustomerCollection();
        // Cashiers must have an open shift because CurrentShift is stored with every payment row
        // written below.
        if (User.Role == "cashier" && !CurrentShift.HasValue) throw new BusinessException("افتح الصندوق أولًا.");
        return Atomic(() =>
        {
            var d = GetCollectionDocument(documentId);
            if (d.DeletedAt is not null) throw new BusinessException("الفاتورة محذوفة؛ لا يمكن تسديدها.");
            var tenders = Tenders(payments);
            var amount = tenders.Sum(t => t.Amount);
            // The tender total must be positive and no more than the outstanding balance; with 500
            // outstanding, tenders of 300 and 250 (550) are rejected.
            if (amount <= 0 || amount > d.Outstanding) throw new BusinessException("المبلغ يتجاوز الرصيد المستحق أو يساوي صفرًا.");
            // A tender flagged as change is accepted only when the payment settles the balance
            // exactly.
            if (tenders.Any(t => t.Payment.IsChange) && amount != d.Outstanding) throw new BusinessException("الباقي يتطلب تسديد المستحق كاملًا.");
            var date = CheckDate();
            var contactId = ScalarLong("SELECT contact_id FROM documents WHERE id=$id", ("id", documentId));
            var entries = tenders.Select(t =>
            {
                // Sales debit each tender's account and other kinds credit it; a 200 cash tender
                // on a sale gives Posting("1100",200,0), on a purchase Posting("1100",0,200).
                var delta = d.Kind == "sale" ? t.Amount : -t.Amount;
                return new Posting(t.Payment.Method == "cash" ? "1100" : "1120", Math.Max(0, delta), Math.Max(0, -delta));
            }).ToList();
            // One contact-linked line balances all tenders: a sale credits 1200 by the whole
            // amount, any other kind debits 2100.
            entries.Add(d.Kind == "sale" ? new("1200", 0, amount, contactId) : new("2100", amount, 0, contactId));
            var journal = Journal(date, "تسديد " + d.Number, "payment", documentId, entries);
            Execute("UPDATE documents SET paid=paid+$a WHERE id=$id",("a",amount),("id",documentId));
            // RecordPayment gets +1 for sales and -1 otherwise, matching the debit or credit
            // direction used in the postings.
            foreach (var t in tenders) RecordPayment(documentId, journal, CurrentShift, t, date, d.Kind == "sale" ? 1 : -1);
            Audit("document_paid", $"{d.Number}: {amount}");
            return journal;
        });
    }
    public long ReturnDocument(long documentId, IReadOnlyDictionary<long,decimal> quantities, string reason,
        string refundMethod = "cash", bool restoreRecipeIngredients = false)
    {
        using var sync = BeginSyncCommand(nameof(ReturnDocument), new { documentId, quantities, reason, refundMethod, restoreRecipeIngredients });
        Need("admin","accountant"); Required(reason,"سبب المرتجع");
        // Only cash or card refunds are accepted, since each maps to exactly one account below.
        if(refundMethod is not ("cash" or "card")) throw new BusinessException("طريقة رد المبلغ غير صالحة.");
        return Atomic(() =>
        {
            var d=GetDocument(documentId); if(d.DeletedAt is not null) throw new BusinessException("الفاتورة محذوفة؛ لا يمكن إرجاعها مرة أخرى."); var date=CheckDate();
            var lines=new List<(DocumentLine line,Product product,long q,long net,long tax,long originalCost,IReadOnlyList<Consumption>? uses)>();
            // Keys are document line ids; the entered quantity is scaled by the line's unit
            // factor, must fit within quantity minus already returned, and recipe lines need
            // multiples of 1000.
            foreach(var pair in quantities){var l=d.Lines.SingleOrDefault(x=>x.Id==pair.Key)?? throw new BusinessException("سطر المرتجع غير موجود."); var q=Money.Quantity(pair.Value*l.UnitFactor); if(q>l.Quantity-l.ReturnedQty) throw new BusinessException("كمية المرتجع تتجاوز الكمية المتبقية."); if(l.IsRecipe && q%1000!=0) throw new BusinessException("مرتجع الصنف المحضّر بوحدات كاملة."); var p=ProductById(l.ProductId);
                // A purchase return removes stock, so the original warehouse must hold enough,
                // counting expired lots too.
                if(d.Kind=="purchase" && q>AvailableStock(p.Id,d.WarehouseId,true)) throw new BusinessException("المخزون لا يكفي لمرتجع الشراء في المستودع الأصلي.");
                // Consumptions are reversed only for sales, and for recipe lines only when
                // restoreRecipeIngredients is set; otherwise the line returns no stock.
                var uses=d.Kind=="sale" && (!l.IsRecipe || restoreRecipeIngredients)?ReturnConsumptions(l,q):Array.Empty<Consumption>();
                // Net and tax are prorated by q over the line quantity; cost comes from the
                // reversed consumptions for sales and from CostThrough for purchases.
                lines.Add((l,p,q,l.Net.ProRate(q,l.Quantity),l.Tax.ProRate(q,l.Quantity), d.Kind=="sale"?uses.Sum(c=>c.Cost):CostThrough(p,q), uses));
            }
            // The refund first clears whatever is still outstanding and only the rest is paid
            // back; a 300 return on a document with 120 outstanding gives recovered 120 and
            // cashRefund 180.
            var subtotal=lines.Sum(l=>l.net); var vat=lines.Sum(l=>l.tax); var total=subtotal+vat; if(lines.Count==0) throw new BusinessException("اختر كمية للإرجاع."); Money.Valid(total); var recovered=Math.Min(d.Outstanding,total); var cashRefund=total-recovered; var contactId=Scalar("SELECT contact_id FROM documents WHERE id=$id",("id",documentId)) as long?;
            var entries=new List<Posting>(); var returnCost=lines.Sum(l=>l.originalCost);
            // For sales, debits to 4000 and 2200 equal the credits to 1200 and the refund account,
            // while the 1300/5000 cost pair balances on its own.
            if(d.Kind=="sale"){entries.Add(new("4000",subtotal,0)); entries.Add(new("2200",vat,0)); entries.Add(new("1200",0,recovered,contactId)); entries.Add(new(refundMethod=="cash"?"1100":"1120",0,cashRefund)); entries.Add(new("1300",returnCost,0)); entries.Add(new("5000",0,returnCost));}
            else{entries.Add(new("2100",recovered,0,contactId)); entries.Add(new(refundMethod=="cash"?"1100":"1120",cashRefund,0)); entries.Add(new("1300",0,returnCost)); entries.Add(new("1400",0,vat)); if(returnCost>subtotal)entries.Add(new("6100",returnCost-subtotal,0)); else entries.Add(new("6100",0,subtotal-returnCost));}
            // No journal is written when every posting is zero, so journal stays null and the
            // return row stores no journal id.
            long? journal=entries.Any(e=>e.Debit!=0||e.Credit!=0)?Journal(date,"مرتجع "+d.Number+": "+reason,"return",documentId,entries):null;
            Execute("INSERT INTO returns(document_id,journal_id,date,total,reason) VALUES($d,$j,$t,$v,$r)",("d",documentId),("j",journal),("t",date),("v",total),("r",reason));
            // Id is read right after the returns insert so each analytics row points at the new
            // return.
            var returnId=Id; foreach(var returnLine in lines){Execute("INSERT INTO return_line_analytics VALUES($r,$l,$q,$n,$t,$c)",("r",returnId),("l",returnLine.line.Id),("q",returnLine.q),("n",returnLine.net),("t",returnLine.tax),("c",returnLine.originalCost)); Execute("UPDATE document_lines SET returned_qty=returned_qty+$q WHERE id=$id",("q",returnLine.q),("id",returnLine.line.Id));
                // Sale returns put each nonzero consumption back into the lots it originally came
                // from; purchase returns take stock out with negative quantity and cost on the
                // line's batch.
                if(d.Kind=="sale") foreach(var c in returnLine.uses!.Where(c=>c.Quantity!=0||c.Cost!=0)) Movement(ProductById(c.ProductId),c.Quantity,c.Cost,journal,documentId,date,"مرتجع",false,d.WarehouseId,originalLotId:returnLine.line.Id,overrideLots:OriginalLots(returnLine.line,c.ProductId,c.Quantity));
                else Movement(returnLine.product,-returnLine.q,-returnLine.originalCost,journal,documentId,date,"مرتجع",false,d.WarehouseId,returnLine.line.BatchCode,originalLotId:returnLine.line.Id);
            }
            // Only the cash refund reduces paid; the recovered part is absorbed by the document's
            // outstanding balance through returned.
            Execute("UPDATE documents SET returned=returned+$t,paid=paid-$r WHERE id=$id",("t",total),("r",cashRefund),("id",documentId));
            // A positive cash refund means at least one nonzero posting exists, so journal is set
            // here; sales refunds are recorded with sign -1.
            if(cashRefund>0) RecordPayment(documentId,journal!.Value,CurrentShift,new Tender(new Payment(refundMethod,Money.Major(cashRefund,Currency),Currency,1,false),cashRefund),date,d.Kind=="sale"?-1:1);
            // Returns 0 when no journal was created.
            Audit("document_returned",$"{d.Number}: {total}; {reason}; restore ingredients={restoreRecipeIngredients}"); return journal.GetValueOrDefault();
        });
    }
    public long CashMovement(long amount,bool incoming,string counterpart,string reason,string method="cash",
        Payment? original=null)
    {
        // The original payment is added to the sync payload only when one was supplied.
        using var sync = BeginSyncCommand(nameof(CashMovement), original is null
            ? new { amount,incoming,counterpart,reason,method }
            : (object)new { amount,incoming,counterpart,reason,method,original });
        Need("admin","accountant"); Money.Valid(amount,true); Required(reason,"الوصف");
        // Counterparts are limited to the three listed accounts and the method to cash or card.
        if(counterpart is not ("3000" or "6000" or "1120") || method is not ("cash" or "card")) throw new BusinessException("حساب أو طريقة دفع غير صالحة.");
        if(original is not null)
        {
            ValidateOriginalCash(original.Amount,original.Currency,original.Rate);
            // A supplied original payment must use the same method, must not be change, and must
            // convert at its own rate to exactly the movement amount.
            if(original.Method!=method || original.IsChange || Money.Convert(original.Amount,original.Currency,Currency,original.Rate)!=amount) throw new BusinessException("تفاصيل النقد لا تطابق الحركة / Original currency amount does not match the movement.");
        }
        // A card movement against counterpart 1120 would post to one account twice, so it is
        // rejected.
        var cash=method=="cash"?"1100":"1120"; if(cash==counterpart) throw new BusinessException("اختر حسابين مختلفين."); return Atomic(() =>
        {
        // Incoming money debits the method's account and credits the counterpart; outgoing
        // reverses both sides.
        var date=CheckDate(); var postings=incoming?new[]{new Posting(cash,amount,0),new Posting(counterpart,0,amount)}:new[]{new Posting(counterpart,amount,0),new Posting(cash,0,amount)};
        // Without an original payment a home-currency payment at rate 1 is recorded for the full
        // amount.
        var journal=Journal(date,reason,"cash",null,postings); RecordPayment(null,journal,CurrentShift,new Tender(original??new Payment(method,Money.Major(amount,Currency),Currency,1,false),amount),date,incoming?1:-1);
        Audit("cash_movement",$"{journal}: {amount}"); return journal;
        });
    }

    public void ClosePeriod(string through)
    {
        using var sync = BeginSyncCommand(nameof(ClosePeriod), new { through });
        Need("admin");
        // The closing date must be valid yyyy-MM-dd and strictly before today.
        if(!DateOnly.TryParseExact(through,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var d) || d>=DateOnly.ParseExact(Today,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None)) throw new BusinessException("اختر تاريخًا سابقًا لليوم لإغلاق الفترة.");
        // Ordinal comparison is valid because both values use yyyy-MM-dd, so the new closing date
        // must be later than the stored one.
        if(string.CompareOrdinal(through,Setting("closed_through"))<=0) throw new BusinessException("الفترة مغلقة حتى هذا التاريخ.");
        Atomic(() =>
        {
        // Any reconciliation row with a nonzero difference blocks closing; the check runs inside
        // the same transaction as the update.
        if(Reconciliation().Rows.Cast<DataRow>().Any(r=>(long)r["الفرق"]!=0)) throw new BusinessException("أصلح فروق المطابقة قبل الإغلاق.");
        Execute("UPDATE settings SET value=$d WHERE key='closed_through'",("d",through)); Audit("period_closed",through); return 0;
        });
    }

    /// <summary>
    /// True only when the current user's stored PIN is a non-empty string.
    /// </summary>
    public bool CurrentUserHasPin => (Scalar("SELECT pin FROM users WHERE id=$u",("u",Need().Id)) as string) is {Length:>0};
    /// <summary>
    /// A null pin clears the user's PIN; otherwise the hash is computed before the transaction
    /// starts.
    /// </summary>
    public void SetUserPin(long userId,string? pin)
    {
        using var identity=BeginIdentityChange();
        Need("admin"); var hash=pin is null?null:Passwords.HashPin(pin);
        Atomic(() =>
        {
            // Execute returns the affected row count, and anything but 1 means the user id was not
            // found.
            if(Execute("UPDATE users SET pin=$p WHERE id=$id",("p",hash),("id",userId))!=1) throw new BusinessException("المستخدم غير موجود.");
            Audit(pin is null?"user_pin_removed":"user_pin_set",userId.ToString(System.Globalization.CultureInfo.InvariantCulture)); return 0;
        });
    }
    /// <summary>
    /// Changes the caller's own PIN only after their current password is verified inside the
    /// transaction.
    /// </summary>
    public void SetOwnPin(string currentPassword,string? pin)
    {
        using var identity=BeginIdentityChange();
        var user=Need(); var hash=pin is null?null:Passwords.HashPin(pin);
        Atomic(() =>
        {
            if(!Passwords.Verify(currentPassword,(string)Scalar("SELECT password FROM users WHERE id=$u",("u",user.Id))!)) throw new BusinessException("كلمة المرور الحالية غير صحيحة.");
            Execute("UPDATE users SET pin=$p WHERE id=$u",("p",hash),("u",user.Id)); Audit(pin is null?"own_pin_removed":"own_pin_set",user.Username); return 0;
        });
    }

    /// <summary>
    /// Returns warehouses ordered by id, by default only active ones.
    /// </summary>
    public IReadOnlyList<NamedOption> Warehouses(bool activeOnly=true)
    {
        Need();
        return Table("SELECT * FROM warehouses"+(activeOnly?" WHERE active=1":"")+" ORDER BY id").Rows.Cast<DataRow>()
            .Select(r=>new NamedOption((long)r["id"],(string)r["name"],(long)r["active"]==1)).ToList();
    }
    /// <summary>
    /// Throws unless exactly one warehouse with this id exists and, when active is requested, is
    /// active.
    /// </summary>
    void CheckWarehouse(long id,bool active=true)
    {
        if(ScalarLong("SELECT COUNT(*) FROM warehouses WHERE id=$id"+(active?" AND active=1":""),("id",id))!=1)
            throw new BusinessException("المستودع غير موجود أو غير نشط.");
    }
    public long SaveWarehouse(long id,string name,bool active=true)
    {
        using var sync = BeginSyncCommand(nameof(SaveWarehouse), new { id, name, active });
        Need("admin","accountant"); Required(name,"المستودع");
        // Warehouse 1 can never be deactivated.
        if(id==1 && !active) throw new BusinessException("لا يمكن إيقاف المستودع الرئيسي.");
        // Deactivation is refused while held sales still reference the warehouse.
        if(id>0 && !active && ScalarLong("SELECT COUNT(*) FROM held_sales WHERE warehouse_id=$w",("w",id))>0)
            throw new BusinessException("المستودع مرتبط بطلب معلّق. اعتمد الطلب أو احذفه قبل إيقافه.");
        return Atomic(() =>
        {
            // Deactivation also requires every lot in the warehouse to be at zero quantity.
            if(id>0 && !active && ScalarLong("SELECT COUNT(*) FROM stock_lots WHERE warehouse_id=$w AND qty<>0",("w",id))>0)
                throw new BusinessException("انقل أرصدة المستودع أو اجرده قبل إيقافه.");
            // Id 0 creates a new warehouse; any other id updates an existing one.
            if(id==0)
            {
                // The new warehouse receives one lot row for each stock or raw product so later
                // movements find a lot there.
                Execute("INSERT INTO warehouses(name,active) VALUES($n,$a)",("n",name.Trim()),("a",active?1:0)); id=Id;
                foreach(DataRow p in Table("SELECT id FROM products WHERE kind IN('stock','raw') ORDER BY id").Rows)
                    Execute("INSERT INTO stock_lots(product_id,warehouse_id) VALUES($p,$w)",("p",p["id"]),("w",id));
            }
            else if(Execute("UPDATE warehouses SET name=$n,active=$a WHERE id=$id",("n",name.Trim()),("a",active?1:0),("id",id))!=1)
                throw new BusinessException("المستودع غير موجود.");
            Audit("warehouse_saved",id+" | "+name); return id;
        });
    }
    public IReadOnlyList<StockLot> Lots(long? warehouseId=null,bool nonzeroOnly=false)
    {
        Need("admin","accountant");
        // Lots with an expiry sort first, earliest expiry leading, then lots without expiry, then
        // by code.
        var sql="SELECT l.*,p.name product_name,p.unit,w.name warehouse_name FROM stock_lots l JOIN products p ON p.id=l.product_id JOIN warehouses w ON w.id=l.warehouse_id WHERE ($w IS NULL OR l.warehouse_id=$w)"+(nonzeroOnly?" AND l.qty<>0":"")+" ORDER BY p.name,l.expiry IS NULL,l.expiry,l.code";
        // An empty result returns early; otherwise unit costs are loaded for all stock and raw
        // products and looked up per lot.
        var t=Table(sql,("w",warehouseId)); if(t.Rows.Count==0)return[]; var costs=Table("SELECT * FROM products WHERE kind IN('stock','raw')").Rows.Cast<DataRow>().Select(ReadProduct).ToDictionary(p=>p.Id,p=>p.UnitCost);
        return t.Rows.Cast<DataRow>().Select(r=>new StockLot((long)r["id"],(long)r["product_id"],(string)r["product_name"],(string)r["unit"],(long)r["warehouse_id"],(string)r["warehouse_name"],(string)r["code"],r["expiry"] is DBNull?null:(string)r["expiry"],(long)r["qty"],costs[(long)r["product_id"]])).ToList();
    }
    public long AvailableStock(long productId,long? warehouseId=1,bool includeExpired=false)
    {
        Need();
        // A null warehouse sums across all warehouses; lots expiring before today are excluded
        // unless includeExpired is set.
        return ScalarLong("SELECT COALESCE(SUM(qty),0) FROM stock_lots WHERE product_id=$p AND ($w IS NULL OR warehouse_id=$w)"+(includeExpired?"":" AND (expiry IS NULL OR expiry>=$today)"),("p",productId),("w",warehouseId),("today",Today));
    }

    /// <summary>
    /// Finds the lot for a product, warehouse and code, creating it when absent, and returns its
    /// id.
    /// </summary>
    long LotId(long productId,long warehouse,string code,string? expiry)
    {
        // Code is trimmed with null treated as empty; a blank expiry becomes null.
        code=code?.Trim()??""; expiry=string.IsNullOrWhiteSpace(expiry)?null:expiry.Trim();
        if(code.Length>100 || expiry is not null && !DateOnly.TryParseExact(expiry,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out _)) throw new BusinessException("رقم الدفعة أو تاريخ الصلاحية غير صالح. استخدم yyyy-MM-dd.");
        // A lot with an expiry but no code gets a code built from the expiry, so equal expiries
        // share one lot.
        if(code.Length==0 && expiry is not null) code="EXP-"+expiry;
        var old=Table("SELECT id,expiry FROM stock_lots WHERE product_id=$p AND warehouse_id=$w AND code=$c",("p",productId),("w",warehouse),("c",code));
        // An existing lot whose stored expiry differs from the requested one is rejected instead
        // of reused.
        if(old.Rows.Count>0){if((old.Rows[0]["expiry"] is DBNull?null:(string)old.Rows[0]["expiry"])!=expiry)throw new BusinessException("الدفعة موجودة بصلاحية مختلفة. استخدم رقم دفعة جديدًا.");return(long)old.Rows[0]["id"];}
        Execute("INSERT INTO stock_lots(product_id,warehouse_id,code,expiry) VALUES($p,$w,$c,$e)",("p",productId),("w",warehouse),("c",code),("e",expiry));return Id;
    }
}
