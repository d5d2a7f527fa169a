/*
 * Edits one purchase cart line in a modal dialog: its unit, quantity, pre-tax unit cost, batch and
 * expiry, plus the product's retail and two wholesale selling prices. Changing the unit rescales
 * quantity and cost so the line total stays the same, and the change is refused when rounding
 * would alter that total. The cost box is backed by an exact base amount that is used until the
 * user types into it. Save builds the line through Draft, hands it to the save callback, and
 * passes the selling prices on only when they differ from the ones loaded.
 */
namespace Bravivia.Desktop;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using Bravivia.Core;
internal sealed class PurchaseLineWindow:Window {
  private readonly Store _store;
  private readonly CartLine _original;
  private readonly Product _product;
  private readonly string _basis; private readonly string _currency;
  private readonly ComboBox _unit=new();
  private readonly AmountBox _quantity=new();
  private readonly AmountBox _cost=new();
  private readonly TextBox _batch=new(), _expiry=new(){FlowDirection=FlowDirection.LeftToRight};
  private readonly TextBlock _equivalence=Ui.Text(""), _preview=Ui.Text("",15,true), _warning=Ui.Text("");
  private readonly Action<CartLine> _save;
  private readonly ProductSalePrices _selling;
  private readonly Action<ProductSalePrices>? _saveSelling;
  private readonly TextBox _retail=new(), _wholesale=new(), _wholesale2=new();
  private ProductUnit _currentUnit;
  /// <summary>
  /// _settingCost marks programmatic writes to the cost box so its TextChanged handler does not
  /// count them as user edits. _costEdited decides whether Cost parses the text or returns
  /// _costBase. _changingUnit stops ChangeUnit from re-entering when it resets the combo selection
  /// itself.
  /// </summary>
  private long _costBase; private bool _settingCost,_costEdited,_changingUnit;
  internal CartLine? Result{get;private set;}
  internal PurchaseLineWindow(Window owner, Store store, CartLine line, Action<CartLine> save, ProductSalePrices? selling=null, Action<ProductSalePrices>? saveSelling=null)
  { _selling=selling ?? store.ProductSellingPrices(line.ProductId); _saveSelling=saveSelling; _store=store; _original=line; _save=save;
    _product=store.Product(line.ProductId); _basis=store.Currency; _currency=Ui.ViewCurrency(_basis);
    // A null unit falls back to the product's own unit, and a null price starts the cost at zero.
    _currentUnit=store.Unit(line.ProductId, line.Unit ?? _product.Unit); _costBase=line.Price??0;
    Style=(Style)Application.Current.FindResource(typeof(Window)); Owner=owner; Title=L.T("وحدة وكمية وتكلفة الشراء"); Width=560; MinWidth=360; MinHeight=270; MaxHeight=820; SizeToContent=SizeToContent.Height; WindowStartupLocation=WindowStartupLocation.CenterOwner;
    KeyboardActions.DialogKeys(this);
    var root=new DockPanel{Margin=new Thickness(18)};
    var saveButton=Ui.Button("حفظ",Save,false,"FormSave");saveButton.IsDefault=true;
    var buttons=Ui.Row(saveButton,Ui.Button("إلغاء",()=>{DialogResult=false;},true));
    DockPanel.SetDock(buttons,Dock.Bottom);root.Children.Add(buttons);
    var fields=new StackPanel();
    fields.Children.Add(Ui.Text(_product.Name,21,true));
    _unit.ItemsSource=store.Units(line.ProductId).Select(u=>new Choice(u.Name,u.Name)).ToList();
    // The selection is set before the SelectionChanged handler is attached below, so building the
    // dialog does not trigger a unit conversion.
    _unit.SelectedValuePath="Value";_unit.SelectedValue=_currentUnit.Name;
    Field("وحدة الشراء",_unit,"unit");
    fields.Children.Add(_equivalence);_equivalence.Foreground=Ui.Muted;
    _quantity.Text=line.Quantity.ToString("#,##0.###",CultureInfo.InvariantCulture);
    Field("الكمية بوحدة الشراء المختارة",_quantity,"quantity");
    SetCost(_costBase);
    Field("تكلفة وحدة واحدة قبل الضريبة — "+_currency,_cost,"cost");
    fields.Children.Add(_preview);AutomationProperties.SetAutomationId(_preview,"PurchaseLinePreview");_preview.SetResourceReference(TextBlock.ForegroundProperty,"Accent");
    _warning.SetResourceReference(TextBlock.ForegroundProperty,"Danger");AutomationProperties.SetAutomationId(_warning,"PurchaseUnitWarning");
    fields.Children.Add(_warning);
    fields.Children.Add(Ui.Text("تغيير الوحدة يحوّل الكمية والتكلفة مع الحفاظ على إجمالي السطر. أدخل الكمية الجديدة بعد اختيار الوحدة.",12,false));
    _batch.Text=line.BatchCode??"";Field("رقم الدفعة (اختياري)",_batch,"batch");
    _expiry.Text=line.Expiry??"";Field("الصلاحية yyyy-MM-dd (اختياري)",_expiry,"expiry");
    fields.Children.Add(Ui.Text(L.IsEnglish?$"Selling prices / base unit: {_product.Unit}":$"أسعار البيع / الوحدة الأساسية: {_product.Unit}",16,true));
    fields.Children.Add(Ui.Text(L.IsEnglish?"Applied only when this purchase is posted. Blank wholesale prices stay unchanged.":"تُطبّق عند اعتماد الشراء فقط. اترك أسعار الجملة فارغة لإبقائها دون تغيير.",12,false));
    _retail.Text=Ui.ViewInput(_selling.Retail,_basis);_wholesale.Text=_selling.Wholesale is long w?Ui.ViewInput(w,_basis):"";_wholesale2.Text=_selling.Wholesale2 is long w2?Ui.ViewInput(w2,_basis):"";
    Field((L.IsEnglish?"Retail — ":"المفرق — ")+_currency,_retail,"retail");Field((L.IsEnglish?"Wholesale — ":"الجملة — ")+_currency,_wholesale,"wholesale");Field((L.IsEnglish?"Wholesale 2 — ":"جملة الجملة — ")+_currency,_wholesale2,"wholesale2");
    root.Children.Add(Ui.Scroll(fields));Content=root;
    _quantity.TextChanged+=(_,_)=>Preview();
    _cost.TextChanged+=(_,_)=>{if(!_settingCost)_costEdited=true;Preview();};
    _unit.SelectionChanged+=(_,_)=>ChangeUnit();
    Loaded+=(_,_)=>{_quantity.Focus();_quantity.SelectAll();};
    Preview();
    void Field(string label,Control control,string id){fields.Children.Add(Ui.Text(label));AutomationProperties.SetAutomationId(control,"Field_"+id);fields.Children.Add(control);}}
  /// <summary>
  /// The flag is cleared in finally, so a failing ViewInput cannot leave later user edits ignored.
  /// Resetting _costEdited makes Cost return the exact amount instead of reparsing the formatted
  /// text.
  /// </summary>
  private void SetCost(long amount){_settingCost=true;try{_costBase=amount;_cost.Text=Ui.ViewInput(amount,_basis);_costEdited=false;}finally{_settingCost=false;}}
  private long Cost()=>_costEdited?Ui.ToBase(_cost.Text,_currency,_basis):_costBase;
  /// <summary>
  /// The BaseQuantity result is not used here. Any exception it throws aborts the draft, as the
  /// cost check does.
  /// </summary>
  private CartLine Draft(){var q=Money.Parse(_quantity.Text);_store.BaseQuantity(_original.ProductId,q,_currentUnit.Name);var cost=Cost();Money.Valid(cost,false);
    var batch=_batch.Text.Trim();var expiry=_expiry.Text.Trim();
    if(expiry.Length>0&&!DateOnly.TryParseExact(expiry,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out _))throw new BusinessException("أدخل تاريخ الصلاحية بصيغة yyyy-MM-dd.");
    // The with-expression keeps every other field of the original line. A blank batch or expiry is
    // stored as null rather than as an empty string.
    return _original with{Quantity=q,Unit=_currentUnit.Name,Price=cost,BatchCode=batch.Length==0?null:batch,Expiry=expiry.Length==0?null:expiry};}
  /// <summary>
  /// Example: going from a unit with factor 12 to one with factor 1, with quantity 2 and cost 1200,
  /// gives quantity 2*12/1 = 24 and cost round(1200*1/12) = 100. Both totals are 2400, so the
  /// change is accepted.
  /// </summary>
  private void ChangeUnit(){if(_changingUnit||_unit.SelectedValue is not string name||name==_currentUnit.Name)return;var next=_store.Unit(_original.ProductId,name);_changingUnit=true;try{var oldQuantity=Money.Parse(_quantity.Text);var oldCost=Cost();var nextQuantity=oldQuantity*_currentUnit.Factor/next.Factor;_store.BaseQuantity(_original.ProductId,nextQuantity,next.Name);
      var nextCost=Money.Round((decimal)oldCost*next.Factor/_currentUnit.Factor);Money.Valid(nextCost,false);
      // With cost 1205 in the example above, the new cost rounds to 100. The totals are then 2400
      // against 2410, so the change is refused rather than silently changing the purchase total.
      if(Money.Round((decimal)nextCost*nextQuantity)!=Money.Round((decimal)oldCost*oldQuantity))throw new BusinessException("تكلفة هذه الوحدة أصغر من دقة العملة. احتفظ بالوحدة الحالية للحفاظ على إجمالي الشراء.");
      // _currentUnit is only advanced after every check passes, so a failed conversion leaves
      // quantity, cost and unit consistent with each other.
      _currentUnit=next;_quantity.Text=nextQuantity.ToString("#,##0.###",CultureInfo.InvariantCulture);SetCost(nextCost);_warning.Text="";Preview();}
    catch(Exception ex) when(ex is BusinessException or OverflowException){_unit.SelectedValue=_currentUnit.Name;_warning.Text="لم تتغير الوحدة: "+(ex is OverflowException?"القيمة أكبر من الحد المسموح.":ex.Message);}
    finally{_changingUnit=false;}}
  /// <summary>
  /// Runs on every quantity or cost keystroke and after each unit change. An unparsable entry only
  /// swaps in the hint text and never throws.
  /// </summary>
  private void Preview(){_equivalence.Text=$"1 {_currentUnit.Name} = {_currentUnit.Factor.ToString("#,##0.###",CultureInfo.InvariantCulture)} {_product.Unit}";
    // The base quantity is divided by 1000 for display, so a returned 24000 shows as 24 in the
    // product's unit.
    try{var q=Money.Parse(_quantity.Text);var stockQuantity=_store.BaseQuantity(_original.ProductId,q,_currentUnit.Name)/1000m;var total=Money.Round((decimal)Cost()*q);
      _preview.Text=$"كمية المخزون: {stockQuantity.ToString("#,##0.###",CultureInfo.InvariantCulture)} {_product.Unit}\nإجمالي السطر: {Ui.Amount(total,_basis)}";}
    catch(Exception ex) when(ex is BusinessException or OverflowException)
    {_preview.Text="أدخل كمية وتكلفة صالحتين لعرض الإجمالي.";}}
  /// <summary>
  /// Read keeps the old price when a box is blank or still shows exactly the old formatted value.
  /// This avoids reparsing a rounded display into a different amount. Result is set before the
  /// callback runs, and the selling-price callback fires only when the record differs from the
  /// prices loaded. DialogResult is set last, so an exception from Draft or a callback keeps the
  /// dialog open.
  /// </summary>
  private void Save(){long? Read(TextBox box,long? old)=>string.IsNullOrWhiteSpace(box.Text)?old:old is long prior&&box.Text==Ui.ViewInput(prior,_basis)?prior:Ui.ToBase(box.Text,_currency,_basis);var result=Draft();var prices=new ProductSalePrices(_product.Id,Read(_retail,_selling.Retail)??throw new BusinessException("Enter a retail price."),Read(_wholesale,_selling.Wholesale),Read(_wholesale2,_selling.Wholesale2));Result=result;_save(Result);if(prices!=_selling)_saveSelling?.Invoke(prices);DialogResult=true;}
}
