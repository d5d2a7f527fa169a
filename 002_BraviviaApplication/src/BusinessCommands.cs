/*
 * Runs JSON business commands against a Store. Execute checks role, identifier, payload size and
 * record version, then passes the store a SHA-256 digest, an aggregate key and a callback that
 * runs Dispatch. Dispatch turns each command kind into one typed Store call and a response object.
 * Execute reads the result back from the stored JSON and filters document receipts by the caller's
 * role. PrepareSyncReplay and EnableLanReceipts make the store re-run replayed requests through
 * Execute and refuse account and deletion kinds. The remaining helpers report the warehouses,
 * document and branch scope a request touches.
 */
using Bravivia.Contracts; using Bravivia.Core; using System.Text.Json; using Payment = Bravivia.Core.Payment;
namespace Bravivia.Application;
public static class BusinessCommands
{
 /// <summary>
 /// Web defaults give camelCase names and case-insensitive reading; every Read, digest and result
 /// serialization here shares this instance, so their JSON shapes stay consistent.
 /// </summary>
 public static readonly JsonSerializerOptions JsonOptions=new(JsonSerializerDefaults.Web);
 /// <summary>
 /// Installs a replay delegate on the store. Replayed JSON that deserializes to null throws, and
 /// RequireLanRequest runs before Execute, so user, password, PIN and document-delete requests
 /// cannot be replayed.
 /// </summary>
 public static void PrepareSyncReplay(Store store){store.ReplayApplicationRequest=json=>{var request=JsonSerializer.Deserialize<CommandRequest>(json,JsonOptions)??throw new BusinessException("Invalid synchronized application request.");RequireLanRequest(request);Execute(store,request);};}
 /// <summary>
 /// Installs the replay delegate first, then sets the flag that makes Execute apply
 /// RequireLanRequest to every request, not just replayed ones.
 /// </summary>
 public static void EnableLanReceipts(Store store){PrepareSyncReplay(store);store.CaptureApplicationReceipts=true;}
 /// <summary>
 /// Only these four kinds are refused; every other kind passes.
 /// </summary>
 private static void RequireLanRequest(CommandRequest request){if(request.Kind is "user.save" or "password.change" or "pin.set" or "document.delete")throw new BusinessException("This operation requires the primary company workspace.");}
 /// <summary>
 /// A payload that is JSON null deserializes to null and is reported as an invalid payload rather
 /// than returned.
 /// </summary>
 public static T Read<T>(CommandRequest request)=>JsonSerializer.Deserialize<T>(request.Payload,JsonOptions)??throw new BusinessException("Invalid command payload.");
 public static CartLine Line(CartLineInput x)=>new(x.ProductId,x.Quantity,x.Price,x.Unit,x.BatchCode,x.Expiry,x.PriceListId);
 public static Payment Payment(PaymentInput x)=>new(x.Method,x.Amount,x.Currency,x.Rate,x.IsChange);
 /// <summary>
 /// Checked in Execute: only role "admin" may run these kinds.
 /// </summary>
 public static bool RequiresAdministrator(string kind)=>kind is "products.import" or "discount-permission.save";
 /// <summary>
 /// Unlike RequiresAdministrator, these kinds also allow the "accountant" role.
 /// </summary>
 public static bool RequiresProductManager(string kind)=>kind is "products.remove" or "product.remove" or "product.save" or "recipe-product.save";
    /// <summary>
    /// Adds two counters: the application version under "product:" and the sync_versions row under
    /// "products:" (plural). checked turns overflow into an OverflowException. For example,
    /// application version 3 plus sync version 2 gives 5, which must equal the value the import
    /// preview sent.
    /// </summary>
    public static long ProductImportVersion(Store store,long id)=>checked(store.ApplicationVersion("product:"+id)+store.ScalarLong("SELECT version FROM sync_versions WHERE aggregate_key=$key",("key","products:"+id)));
 public static ProductImportRow ImportRow(ProductImportRowInput x)=>new(x.Row,x.Name,x.Barcode,x.AdditionalBarcodes,x.Category,x.Unit,x.Price,x.Minimum,x.Kind,x.PurchaseUnit,x.PurchaseFactor,x.SaleUnit,x.SaleFactor,x.SalePrice,x.PriceList,x.Error);
 /// <summary>
 /// Lists the warehouses a request touches. A transfer reads the payload twice and yields source
 /// then destination, for example [1, 4]. All other kinds yield an empty array.
 /// </summary>
 public static IReadOnlyList<long> Warehouses(CommandRequest request)=>request.Kind switch
 {
  "document.post"=>[Read<DocumentInput>(request).WarehouseId],
  "stock.adjust"=>[Read<StockAdjustmentInput>(request).WarehouseId],
  "stock.count"=>[Read<StockCountInput>(request).WarehouseId],
  "stock.transfer"=>[Read<StockTransferInput>(request).Source,Read<StockTransferInput>(request).Destination],
  "hold.save"=>[Read<HoldInput>(request).WarehouseId],
  _=>Array.Empty<long>()
 };
 /// <summary>
 /// True for every kind outside these thirteen, including kinds Dispatch does not support.
 /// </summary>
 public static bool NeedsAllBranches(string kind)=>kind is not("document.post" or "document.pay" or "stock.adjust" or "document.return" or "document.delete" or "password.change" or "shift.open" or "shift.close" or "stock.count" or "hold.delete" or "stock.transfer" or "hold.save" or "pin.set");
 /// <summary>
 /// Only pay, return and delete commands name an existing document; all other kinds give null.
 /// </summary>
 public static long? DocumentId(CommandRequest request)=>request.Kind switch{"document.pay"=>Read<PaymentCommand>(request).Id,"document.return"=>Read<ReturnInput>(request).Id,"document.delete"=>Read<DeleteDocumentInput>(request).Id,_=>null};
    public static CommandResult Execute(Store store,CommandRequest request)
    {
        if(store.CaptureApplicationReceipts)RequireLanRequest(request);
        // With no signed-in user the role is null, so the check fails and throws.
        if(RequiresAdministrator(request.Kind)&&store.User?.Role!="admin")throw new BusinessException("Administrator access is required.");
        if(RequiresProductManager(request.Kind)&&store.User?.Role is not("admin"or"accountant"))throw new BusinessException("Administrator or accountant access is required.");
        // Ordinal, case-sensitive prefix match, so every "journal." kind needs admin or accountant
        // even when it is not listed in RequiresProductManager.
        if(request.Kind.StartsWith("journal.",StringComparison.Ordinal)&&store.User?.Role is not("admin"or"accountant"))throw new BusinessException("Administrator or accountant access is required.");
        // The operation id may use any GUID format TryParse accepts. The size limit counts
        // characters of the raw payload JSON, not bytes.
        if(!Guid.TryParse(request.OperationId,out _)||request.Kind.Length>80||request.Payload.GetRawText().Length>1_000_000)throw new BusinessException("Invalid operation identifier or payload.");
        // Aggregate is non-null only when the payload names an existing record (id > 0). Updates
        // must then carry ExpectedVersion; creates with id 0 need none.
        var aggregate=Aggregate(request);if(aggregate is not null&&request.ExpectedVersion is null)throw new BusinessException("A record version is required when updating existing data. Reload the record and try again.");
        // The digest covers kind, payload and expected version, but not the operation id.
        // Convert.ToHexString yields 64 uppercase hex characters.
        var digest=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{request.Kind,request.Payload,request.ExpectedVersion},JsonOptions))));
        // The operation id is normalized to 32 hex digits without hyphens, so different spellings
        // of one GUID give the same key. Dispatch runs only inside the callback handed to the
        // store. Its result is serialized as {entityId, data}, the shape read back below.
        var stored=store.RunApplicationCommand(Guid.Parse(request.OperationId).ToString("N"),request.Kind,digest,aggregate,request.ExpectedVersion,()=>{var(entityId,data)=Dispatch(store,request);return JsonSerializer.Serialize(new{entityId,data},JsonOptions);},JsonSerializer.Serialize(request,JsonOptions));
        // The response is built from stored.ResultJson, not directly from Dispatch, so both fresh
        // and replayed results take the same path.
        using var document=System.Text.Json.JsonDocument.Parse(stored.ResultJson);
        var root=document.RootElement;
        
        var data=root.GetProperty("data");
        // Stored receipt data is filtered again for the current caller's role, since the stored
        // JSON may have been produced for another caller.
        if(request.Kind is "document.post" or "document.pay" or "document.return")
            data=BusinessViews.DocumentReceiptForRole(data,store.User?.Role is "admin" or "accountant");
        // Clone is required because the JsonDocument is disposed when the method returns. A JSON
        // null entityId becomes null, any other value must be an Int64.
        return new(request.OperationId,request.Kind,root.GetProperty("entityId").ValueKind==System.Text.Json.JsonValueKind.Null?null:root.GetProperty("entityId").GetInt64(),data.Clone(),stored.Version,stored.Replayed);
    }
    /// <summary>
    /// Maps a kind to a (type, id) pair and formats it as "type:id" only when id &gt; 0. For
    /// example, product.save with Id 42 gives "product:42" and Id 0 gives null. Recipe, unit, price
    /// and barcode kinds share the "product" key, so they advance the same record version.
    /// </summary>
    public static string? Aggregate(CommandRequest r)=>(r.Kind switch{
 "journal.entry.save"=>("journal-entry",Read<JournalEntryInput>(r).Id),
 "product.save"=>("product",Read<ProductInput>(r).Id),"product.remove"=>("product",Read<IdInput>(r).Id),
 "recipe.save"=>("product",Read<RecipeInput>(r).Id),"recipe-product.save"=>("product",Read<RecipeProductInput>(r).Product.Id),
 "contact.save"=>("contact",Read<ContactInput>(r).Id),"asset.edit"=>("asset",Read<AssetEditInput>(r).Id),
 "warehouse.save"=>("warehouse",Read<NamedInput>(r).Id),"price-list.save"=>("price-list",Read<NamedInput>(r).Id),
 "unit.save"=>("product",Read<UnitInput>(r).ProductId),"price.set"=>("product",Read<PriceInput>(r).ProductId),
 "barcodes.save"=>("product",Read<BarcodesInput>(r).ProductId),"user.save"=>("user",Read<UserInput>(r).Id),
 _=>((string,long)?)null}) is {} a&&a.Item2>0?$"{a.Item1}:{a.Item2}":null;
   /// <summary>
   /// Each case reads its typed payload, calls one Store method and returns (entity id or null,
   /// response object), which Execute's callback serializes.
   /// </summary>
   static (long?,object) Dispatch(Store s,CommandRequest r)
 {var kind=r.Kind;
  switch(kind){
  case "product.save":{var x=Read<ProductInput>(r);long id=s.SaveProduct(x.Id,x.Name,x.Barcode,x.Category,x.Unit,x.Price,x.Minimum,x.Active,x.Kind,x.ShowInPos,x.Pricing is null?null:new ProductPricing(x.Pricing.Cost,x.Pricing.Wholesale,x.Pricing.Wholesale2));return(id,s.Product(id));}
  case "product.remove":{var x=Read<IdInput>(r);return(x.Id,s.RemoveProduct(x.Id));}
  case "products.remove":{
   var x=Read<ProductsRemoveInput>(r);
   // Rejects an empty or oversized selection and a missing archived-id list before anything is
   // removed.
   if(x.Ids is null||x.Ids.Length>10_000||x.Ids.Length==0||x.ExpectedArchivedIds is null||x.ExpectedArchivedIds.Length>10_000)throw new BusinessException("Review a selection of at most 10,000 products before removal.");
   // Bumps the application version of every removed product, so any pending import preview that
   // covered them no longer matches.
   var removed=s.RemoveProducts(x.Ids,x.ExpectedArchivedIds);TouchProducts(s,removed.Items.Select(x=>x.Id));return(null,removed);
  }
  // The import is re-previewed and the distinct existing ids it would update must exactly match
  // ExpectedVersions. For example, if the preview sent {7:3, 9:1} and product 9 has since been
  // saved, its version sum becomes 2 and the import throws. After importing, updated products get
  // their versions bumped.
  case "products.import":{var x=Read<ProductsImportInput>(r);if(x.Rows is null||x.Rows.Length>10_000||x.Rows.Length==0||x.Rows.Any(row=>row is null)||x.ExpectedVersions is null)throw new BusinessException("Preview the product file before importing.");var rows=x.Rows.Select(ImportRow).ToArray();ValidateImportRows(rows);var updated=s.PreviewProductImport(rows,x.UpdateExisting).Where(x=>x.ExistingId>0).Select(x=>x.ExistingId).Distinct().ToArray();if(updated.Length!=x.ExpectedVersions.Count||updated.Any(id=>!x.ExpectedVersions.TryGetValue(id,out var version)||ProductImportVersion(s,id)!=version))throw new BusinessException("Products changed after the preview. Preview the file again before importing.");var result=s.ImportProducts(rows,x.UpdateExisting);TouchProducts(s,updated);return(null,new{created=result.Item1,updated=result.Item2});}
        case"recipe.save":{var x=Read<RecipeInput>(r);s.SaveRecipe(x.Id,x.Components.Select(x=>new RecipePart(x.IngredientId,x.Quantity,x.Unit)).ToList());return(x.Id,s.Recipe(x.Id));}
  case "recipe-product.save":{var x=Read<RecipeProductInput>(r);var p=x.Product;long id=s.SaveRecipeProduct(p.Id,p.Name,p.Barcode,p.Category,p.Unit,p.Price,p.Minimum,p.Active,x.Components.Select(x=>new RecipePart(x.IngredientId,x.Quantity,x.Unit)).ToList(),p.ShowInPos,p.Pricing is null?null:new ProductPricing(p.Pricing.Cost,p.Pricing.Wholesale,p.Pricing.Wholesale2));return(id,s.Product(id));}
  case "contact.save":{var x=Read<ContactInput>(r);long id=s.SaveContact(x.Id,x.Name,x.Kind,x.Phone,x.Limit);return(id,new{id});}
  case "document.post":{
   var x=Read<DocumentInput>(r);
   // The operation id is passed to PostDocument alongside the document data.
   long id=s.PostDocument(
    x.Kind,
    x.Lines.Select(Line).ToList(),
    x.Payments.Select(Payment).ToList(),
    x.ContactId,
    x.DiscountBps,
    x.Date,
    x.Note,
    r.OperationId,
    x.HeldId,
    x.WarehouseId,
                    x.SellingPrices?.Select(x=>new ProductSalePrices(x.ProductId,x.Retail,x.Wholesale,x.Wholesale2)).ToList(),
                    x.FlatDiscount);
   return(id,
       BusinessViews.Document(
           s.GetDocument(id),
           s.User?.Role is "admin" or "accountant"));
  }

  case "document.pay":
  {
   var x=Read<PaymentCommand>(r);

   // The response is built from the collection view of the paid document x.Id, not from the id
   // PayDocument returns.
   long id=s.PayDocument(
    x.Id,
    x.Payments.Select(Payment).ToList());

   return(id,
       BusinessViews.Document(
           s.GetCollectionDocument(x.Id),
           s.User?.Role is "admin" or "accountant"));
  }

  case "document.return":
  {
   var x=Read<ReturnInput>(r);

   // The entity id is whatever ReturnDocument returns, while the view shows the original document
   // x.Id.
   long id=s.ReturnDocument(
    x.Id,
    x.Quantities,
      x.Reason,
      x.RefundMethod,
      x.RestoreRecipeIngredients);

   return(id,
       BusinessViews.Document(
           s.GetDocument(x.Id),
           s.User?.Role is "admin" or "accountant"));
  }

  case "document.delete":
  {
   var x=Read<DeleteDocumentInput>(r);

   s.DeleteDocument(
    x.Id,
    x.Password,
    x.Reason);

   // Echoes the requested id because DeleteDocument returns nothing.
   return(x.Id,new{deleted=true});
  }
  // Cash counts are optional; a missing list is passed on as null.
  case "shift.open":{var x=Read<ShiftOpenInput>(r);long id=s.OpenShift(x.Opening,x.CashCounts?.Select(c=>new ShiftCashCount(c.Currency,c.Amount,c.Rate)).ToArray());return(id,new{id});}
  case "shift.close":{var x=Read<ShiftCloseInput>(r);s.CloseShift(x.Actual,x.Note,x.CashCounts?.Select(c=>new ShiftCashCount(c.Currency,c.Amount,c.Rate)).ToArray());return(null,new{closed=true});}
  // Returns the product as seen in the adjusted warehouse.
  case "stock.adjust":{var x=Read<StockAdjustmentInput>(r);s.AdjustStock(x.ProductId,x.Quantity,x.UnitCost,x.Reason,x.Opening,x.Unit,x.WarehouseId,x.BatchCode,x.Expiry);return(x.ProductId,s.Product(x.ProductId,x.WarehouseId));}
  case "stock.count":{var x=Read<StockCountInput>(r);long id=s.PostStockCount(x.WarehouseId,x.Lines.Select(x=>new StockCountLine(x.LotId,x.Expected,x.Actual,x.UnitCost)).ToList(),x.Reason,x.Opening);return(id,new{id});}
  case "stock.transfer":{var x=Read<StockTransferInput>(r);long id=s.TransferStock(x.Source,x.Destination,x.Lines.Select(x=>new StockTransferLine(x.ProductId,x.Quantity,x.Unit,x.BatchCode)).ToList(),x.Reason);return(id,new{id});}
  case "journal.post":{var x=Read<JournalInput>(r);long id=s.ManualJournal(x.Date,x.Description,x.Entries.Select(x=>new Posting(x.Account,x.Debit,x.Credit,x.ContactId)));return(id,new{id});}
  case "journal.entry.save":{
  var x=Read<JournalEntryInput>(r);
  // Null or oversized line arrays and null rows are rejected; an empty array passes on to
  // SaveJournalEntry.
  if(x.Lines==null||x.Lines.Length>500||x.Lines.Any(x=>x==null))throw new BusinessException("At most 500 complete journal rows are supported.");
  var entry=s.SaveJournalEntry(x.Id,x.Revision,x.Date,x.Description,x.Lines.Select(x=>new JournalEntryLine(x.Account,x.Currency,x.Rate,x.Debit,x.Credit,x.Note)).ToArray(),x.CopyDescription,x.Post);
  return(entry.Id,entry);
  }
  case "journal.reverse":{var x=Read<IdReasonInput>(r);long id=s.ReverseJournal(x.Id,x.Reason);return(id,new{id});}
  case "account.save":{var x=Read<AccountInput>(r);s.AddAccount(x.Code,x.Name,x.Type);return(null,new{x.Code});}
  case "asset.create":{var x=Read<AssetInput>(r);long id=s.RegisterAsset(x.Name,x.Category,x.Cost,x.Purchased,x.LifeMonths,x.Method,x.Residual,x.Funding,x.Note);return(id,new{id});}
  case "asset.edit":{var x=Read<AssetEditInput>(r);s.EditAsset(x.Id,x.Name,x.Category,x.Note,x.Active);return(x.Id,new{x.Id});}
  // The depreciation id goes in the data only; the entity id stays null.
  case "asset.depreciate":{var x=Read<DepreciateInput>(r);long id=s.PostDepreciation(x.Through,x.AssetId);return(null,new{id});}
  case "warehouse.save":{var x=Read<NamedInput>(r);long id=s.SaveWarehouse(x.Id,x.Name,x.Active);return(id,new{id});}
  case "price-list.save":{var x=Read<NamedInput>(r);long id=s.SavePriceList(x.Id,x.Name,x.Active);return(id,new{id});}
  case "unit.save":{var x=Read<UnitInput>(r);s.SaveUnit(x.ProductId,x.Name,x.Factor,x.PurchaseDefault,x.SaleDefault);return(x.ProductId,s.Units(x.ProductId));}
  case "price.set":{var x=Read<PriceInput>(r);s.SetListPrice(x.ProductId,x.Unit,x.ListId,x.Price);return(x.ProductId,new{x.Price});}
  case "barcodes.save":{var x=Read<BarcodesInput>(r);s.SaveBarcodes(x.ProductId,x.Additional);return(x.ProductId,s.Barcodes(x.ProductId));}
  case "discount-permission.save":{var x=Read<SaleDiscountPermissionInput>(r);s.SaveSaleDiscountPermission(new SaleDiscountPermission(x.UserId,x.MaximumBps,x.StartsAt,x.EndsAt,x.Exact,x.MaximumAmount,x.CollectCustomerPayments));return(x.UserId,new{saved=true});}
  // A new user (Id 0) has no id in the payload, so it is looked up by trimmed username after the
  // save.
  case "user.save":{var x=Read<UserInput>(r);s.SaveUser(x.Id,x.Username,x.Name,x.Password,x.Role,x.Active,x.Pin,x.ClearPin);long id=x.Id>0?x.Id:s.ScalarLong("SELECT id FROM users WHERE username=$u",("u",x.Username.Trim()));return(id,new{id,saved=true});}
  case "settings.save":{var x=Read<SettingsInput>(r);s.SaveSettings(x.Company,x.Address,x.Phone,x.TaxNumber,x.TaxBps,x.ExchangeRate,x.Footer,x.LockMinutes);return(null,new{saved=true});}
  case "negative-stock.set":{var x=Read<BooleanInput>(r);s.SetAllowNegativeStock(x.Value);return(null,new{saved=true});}
  case "password.change":{var x=Read<PasswordInput>(r);s.ChangePassword(x.OldPassword,x.NewPassword);return(null,new{saved=true});}
  case "pin.set":{var x=Read<PinInput>(r);s.SetOwnPin(x.CurrentPassword,x.Pin);return(null,new{saved=true});}
  // The original payment is optional and converted only when present.
  case "cash.post":{var x=Read<CashMovementInput>(r);long id=s.CashMovement(x.Amount,x.Incoming,x.Counterpart,x.Reason,x.Method,x.Original==null?null:Payment(x.Original));return(id,new{id});}
  case "period.close":{var x=Read<PeriodInput>(r);s.ClosePeriod(x.Through);return(null,new{closed=true});}
  case "hold.save":{var x=Read<HoldInput>(r);long id=s.Hold(x.Name,x.Lines.Select(Line).ToList(),x.WarehouseId);return(id,new{id});}
  case "hold.delete":{var x=Read<IdInput>(r);s.DeleteHeld(x.Id);return(x.Id,new{deleted=true});}
  case "pos-layout.save":{var x=Read<PosLayoutInput>(r);s.SavePosLayout(new PosLayout(x.Categories.Select(x=>new PosCategory(x.Name,x.Order,x.Visible)).ToList(),x.Products.Select(x=>new PosProduct(x.Id,x.Order,x.Visible)).ToList()));return(null,new{saved=true});}
  case "currency.rate":{var x=Read<CurrencyRateInput>(r);s.SetCurrencyRate(x.Code,x.Rate);return(null,new{saved=true});}
  case "currency.secondary":{var x=Read<CurrencyCodeInput>(r);s.SetSecondaryCurrency(x.Code);return(null,new{saved=true});}
  // Any kind without a case ends here, after Execute's checks and digest have already run.
  default:throw new BusinessException("Unsupported business command.");
 }}
 /// <summary>
 /// Requires 1 to 10,000 non-null rows. Every text field must be non-null and at most 2048
 /// characters; numeric fields are not checked here.
 /// </summary>
 public static void ValidateImportRows(IReadOnlyList<ProductImportRow> rows)
    {if(rows.Count>10_000||rows.Count==0||rows.Any(r=>r==null||new[]{r.Name,r.Barcode,r.AdditionalBarcodes,r.Category,r.Unit,r.Kind,r.PurchaseUnit,r.SaleUnit,r.PriceList}.Any(v=>v is null||v.Length>2048)))throw new BusinessException("The import contains missing or excessively long fields.");}
    /// <summary>
    /// Upsert per id: the first touch inserts version 1 and later touches add 1. The key uses the
    /// same "product:" form that ProductImportVersion passes to ApplicationVersion.
    /// </summary>
    static void TouchProducts(Store store,IEnumerable<long> ids){foreach(var id in ids){store.Execute("INSERT INTO application_versions(aggregate_key,version) VALUES($key,1) ON CONFLICT(aggregate_key) DO UPDATE SET version=application_versions.version+1",("key","product:"+id));}}
}
