/*
 * Builds the main application window and its session behaviour. The constructor checks the
 * workspace, applies the theme and currency, and builds the sidebar with role-filtered navigation.
 * It then builds the header, wires keyboard shortcuts, idle auto-lock and close handling, and
 * shows the dashboard once loaded. The current page's reload action sits in `_refresh`, which F5,
 * the refresh button and a display-currency change all call. `Lock` logs the user out and hides
 * owned windows until the lock screen returns. `AttachLanRenewal` is a separate opt-in timer that
 * renews the LAN database profile.
 */
using System.Collections.ObjectModel;
using System.Printing;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Threading;
namespace Bravivia.Desktop;
public sealed partial class MainWindow:Window
{
/// <summary>
/// `_baseCurrency` keeps the store currency from construction, while `_viewCurrency` only changes
/// the display currency used when amounts are drawn.
/// </summary>
readonly Store _store; readonly string _baseCurrency; readonly ContentControl _content=new(); readonly ScanNotice _scanNotice=new() {HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Top,MaxWidth=420,Margin=new(12,8,12,0),FlowDirection=L.Flow}; readonly TextBlock _title=Ui.Text("الرئيسية",22,true); readonly ComboBox _viewCurrency=new(){Width=86,MinHeight=40,Padding=new(6),FontSize=14,VerticalAlignment=VerticalAlignment.Center}; readonly ColumnDefinition _sidebarColumn=new(){Width=new(222)}; readonly DockPanel _sidebar=new();
readonly Button _sidebarToggle,_sidebarClose;
/// <summary>
/// Used only in compact layout, where the sidebar opens as a temporary panel instead of following
/// the stored sidebar preference.
/// </summary>
bool _compactSidebarOpen;
/// <summary>
/// `_timer` drives the idle check every 15 seconds against `_lastInput`. `_navigation` is filled by
/// `AddNav` and later searched by `NavigationKeys`. `_refresh` stays null until a page sets it, so
/// callers invoke it with `?.`.
/// </summary>
readonly DispatcherTimer _timer=new(){Interval=TimeSpan.FromSeconds(15)};DateTime _lastInput=DateTime.Now;readonly List<Button> _navigation=[];Action? _refresh;readonly List<CartLine> _cart=[];readonly List<CartLine> _purchase=[];
/// <summary>
/// The report range defaults to 1 January of the current year through today, and the item report to
/// the last month. Both keys start as 32-character hex GUIDs without hyphens.
/// </summary>
string _requestKey=Guid.NewGuid().ToString("N"),_reportType="trial",_productSearch="",_productFilter="active",_productNotice="",_contactKind="customer",_purchaseKey=Guid.NewGuid().ToString("N");DateTime _reportFrom=new(DateTime.Today.Year,1,1),_reportTo=DateTime.Today;long _warehouseId=1;long _posPriceListId=1;DateTime _dashboardFrom=DateTime.Today,_dashboardTo=DateTime.Today;string _dashboardPreset="today";string _dashboardSort="quantity";string _profitInterval="daily";long _inventoryWarehouse=1;string _itemReportKind="sale",_itemReportSearch="";DateTime _itemReportFrom=DateTime.Today.AddMonths(-1),_itemReportTo=DateTime.Today;bool _itemReportAll=true;
/// <summary>
/// Re-entrancy guard so a second `Lock` call, for example from F9 while the idle timer fires, does
/// nothing while the lock screen is up.
/// </summary>
bool _locking;
/// <summary>
/// Invoice filters default to the month ending today. Both category filters start at the same "all"
/// label.
/// </summary>
string _invoiceKind="sale",_invoiceSearch="",_invoiceFromTime="",_invoiceToTime="";DateTime _invoiceFrom=DateTime.Today.AddMonths(-1),_invoiceTo=DateTime.Today;string _posSearch="",_category="الكل";readonly ObservableCollection<CartRow> _cartRows=new();string _purchaseSearch="",_purchaseCategory="الكل";readonly ObservableCollection<CartRow> _purchaseRows=new();readonly Dictionary<long,Bravivia.Core.ProductSalePrices> _purchaseSellingPrices=new();
/// <summary>
/// Must run after every `AddNav` call, because it looks up the already created navigation buttons.
/// The constructor calls it near its end for this reason.
/// </summary>
void NavigationKeys(){
(string Id, Key Key)[] shortcuts={("Dashboard",Key.D1),("POS",Key.D2),("Products",Key.D3),("Inventory",Key.D4),("Purchases",Key.D5),("Assets",Key.D6),("Invoices",Key.D7),("Accounting",Key.D8),("Reports",Key.D9),("Settings",Key.D0)};
// Buttons missing for the user's role are skipped, so their shortcut is never bound. A shortcut
// raises the button's Click event and follows the same path as a mouse click. The tooltip digit is
// the key offset from D1 plus one, so D3 gives "Ctrl+3", while D0 is special-cased to "0".
foreach(var s in shortcuts){var b=_navigation.FirstOrDefault(x=>AutomationProperties.GetAutomationId(x)==s.Id);if(b==null)continue;var c=new RoutedCommand();CommandBindings.Add(new CommandBinding(c,(_,_)=>b.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent))));InputBindings.Add(new KeyBinding(c,s.Key,ModifierKeys.Control));b.ToolTip="Ctrl+"+(s.Key==Key.D0?"0":((int)s.Key-(int)Key.D1+1).ToString());}
// Wrapped in `Ui.Try` so an exception during a page reload is handled there rather than escaping
// the command binding.
var refresh=new RoutedCommand();CommandBindings.Add(new CommandBinding(refresh,(_,_)=>Ui.Try(()=>_refresh?.Invoke())));InputBindings.Add(new KeyBinding(refresh,Key.F5,ModifierKeys.None));
var helpCommand=new RoutedCommand();CommandBindings.Add(new CommandBinding(helpCommand,(_,_)=>KeyboardHelp()));InputBindings.Add(new KeyBinding(helpCommand,Key.F1,ModifierKeys.None));
var lockCommand=new RoutedCommand();CommandBindings.Add(new CommandBinding(lockCommand,(_,_)=>Lock()));InputBindings.Add(new KeyBinding(lockCommand,Key.F9,ModifierKeys.None));
}
void KeyboardHelp(){
var w=new Window{Owner=this,Title=L.T("اختصارات لوحة المفاتيح"),Width=650,Height=620,WindowStartupLocation=WindowStartupLocation.CenterOwner};
var panel=new StackPanel{Margin=new(24)};
panel.Children.Add(Ui.Text("العمل بلوحة المفاتيح",25,true));
foreach(var text in new[]{"Tab / Shift+Tab: التنقل بين الحقول والأزرار","↑ / ↓: اختيار سطر في الجدول","Shift+F10 / زر القائمة: إجراءات السطر المختار","Enter: عرض السطر أو تشغيل الزر المحدد","F2: تعديل السطر عند توفره؛ Delete: حذف / أرشفة","تظهر بقية اختصارات السطر داخل قائمة إجراءاته","Ctrl+1: الرئيسية؛ Ctrl+2: البيع؛ Ctrl+3: الأصناف","Ctrl+4: المستودعات؛ Ctrl+5: الشراء؛ Ctrl+6: الأصول","Ctrl+7: الفواتير؛ Ctrl+8: المحاسبة؛ Ctrl+9: التقارير","Ctrl+0: الإعدادات؛ F5: تحديث؛ F1: هذه المساعدة","Esc: إغلاق نافذة فرعية؛ الأسهم وEnter: قوائم الإجراءات"}) panel.Children.Add(Ui.Text(text,16));
panel.Children.Add(Ui.Button("إغلاق",w.Close,true,null));
// `DialogKeys` is applied before the modal `ShowDialog`, so the dialog's key handling is in place
// once it opens.
w.Content=Ui.Scroll(panel);KeyboardActions.DialogKeys(w);w.ShowDialog();
}
/// <summary>
/// `busy` stops overlapping renewals, because an awaited call can still be running when the next
/// 3-minute tick arrives.
/// </summary>
internal void AttachLanRenewal(){var timer=new DispatcherTimer{Interval=TimeSpan.FromMinutes(3)};var lifetime=new CancellationTokenSource();var busy=false;
// Skips when not in LAN mode or when no user is logged in, which includes the time while the
// window is locked. A successful renewal replaces the active profile. Cancellation and HTTP
// failures are ignored and retried on the next tick. Only 401 or 403 status codes stop the timer
// for good and show the message.
timer.Tick+=async(_,_)=>{if(busy||App.ActiveDatabaseProfile is not {Mode:Bravivia.Infrastructure.DatabaseMode.Lan} profile||_store.User==null)
return;busy=true;try{App.ActiveDatabaseProfile=await Bravivia.Infrastructure.LanEnrollment.RenewAsync(profile,_store,lifetime.Token);}catch(OperationCanceledException){}catch(System.Net.Http.HttpRequestException){}
catch(Bravivia.Core.BusinessException ex)when(ex.Data["CloudStatusCode"]is int status and (401 or 403)){timer.Stop();L.Message(L.T(ex.Message),L.IsEnglish?"Terminal authorization":"ترخيص الجهاز");}
catch(Exception){}finally{busy=false;}};
// The token is cancelled on close so an in-flight renewal ends with the window.
Loaded+=(_,_)=>timer.Start();Closed+=(_,_)=>{timer.Stop();lifetime.Cancel();};}
/// <summary>
/// The session is captured before `Logout` so the lock screen can show the same user. Windows owned
/// directly or indirectly by this one are hidden by setting opacity to 0, and their old opacity is
/// kept for restoring. With no owned windows, `LastOrDefault` yields a default tuple whose window
/// is null, so this window becomes the owner. If unlock succeeds, content, opacities and the idle
/// timer are restored. Any other result closes the child windows, clears both carts and closes with
/// `SwitchCompany` set.
/// </summary>
internal void Lock(){if(_locking||_store.User==null)return;_locking=true;var session=_store.User;var usePin=_store.CurrentUserHasPin;var original=Content;var hidden=Application.Current.Windows.OfType<Window>().Where(w=>!ReferenceEquals(w,this)&&Belongs(w,this)).Select(w=>(w,opacity:w.Opacity)).ToArray();_timer.Stop();foreach(var w in hidden)w.w.Opacity=0;var backdrop=Brand.Backdrop(false);var mark=Brand.Mark(110);mark.HorizontalAlignment=HorizontalAlignment.Center;mark.VerticalAlignment=VerticalAlignment.Center;backdrop.Children.Add(mark);Content=backdrop;_store.Logout();try{var owner=hidden.LastOrDefault().w??this;if(new LockScreen(owner,_store,session.Username,session.Name,usePin,null).ShowDialog()==true){Content=original;foreach(var w in hidden)w.w.Opacity=w.opacity;_lastInput=DateTime.Now;_timer.Start();}else{foreach(var w in hidden)w.w.Close();_cart.Clear();_purchase.Clear();SwitchCompany=true;Close();}}finally{_locking=false;}}
/// <summary>
/// Walks the owner chain, so a dialog owned by another dialog that this window owns still counts.
/// </summary>
static bool Belongs(Window child,Window main){for(Window? owner=child.Owner;owner!=null;owner=owner.Owner)if(ReferenceEquals(owner,main))return true;return false;}
/// <summary>
/// Before the first layout `ActualWidth` is 0, which is treated as wide rather than compact.
/// </summary>
bool CompactShell=>ActualWidth>0&&ActualWidth<1200;
public bool SwitchCompany{get;private set;}
internal Store Store=>_store;
/// <summary>
/// Ends the same way as a failed unlock. Setting `SwitchCompany` first also skips the exit
/// confirmation in `Closing`.
/// </summary>
internal void FinishSmoke(){_cart.Clear();_purchase.Clear();SwitchCompany=true;Close();}
/// <summary>
/// Requires `store.User` to be set, because the sidebar header and the role checks below
/// dereference it. The workspace requirement is skipped in smoke runs.
/// </summary>
public MainWindow(Store store){if(!App.IsSmoke)Bravivia.Infrastructure.CommercialWorkspace.Require(store,App.ActiveDatabaseProfile);Themes.Apply(store.Theme);Ui.DisplayCurrency=store.Currency;Ui.ConfigureCurrency(store);AutomationProperties.SetAutomationId(_content,"PageContent");Style=(Style)Application.Current.FindResource(typeof(Window));_store=store;_baseCurrency=store.Currency;Title=L.T("ميزان — ")+store.Company;Width=1420;Height=910;MinWidth=640;MinHeight=440;WindowStartupLocation=WindowStartupLocation.CenterScreen;
WindowStyle=WindowStyle.SingleBorderWindow;ResizeMode=ResizeMode.CanResize;WindowState=WindowState.Maximized;
var shell=new Grid();shell.ColumnDefinitions.Add(_sidebarColumn);shell.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
AutomationProperties.SetAutomationId(_sidebar,"Sidebar");_sidebar.SetResourceReference(Panel.BackgroundProperty,"Sidebar");shell.SetResourceReference(Panel.BackgroundProperty,"PageBackground");
var sidebarHeader=new StackPanel{Margin=new(18,10,18,12),ToolTip=store.User.Name+" • "+RoleLabel(store.User.Role)};
_sidebarClose=Ui.Button("إغلاق القائمة ×",()=>{_compactSidebarOpen=false;ApplySidebarVisibility();},true,"CloseSidebar");sidebarHeader.Children.Add(_sidebarClose);
var title=Ui.Text("ميزان",28,true);title.Foreground=Brushes.White;sidebarHeader.Children.Add(title);
var company=Ui.RawText(store.Company,13);company.TextWrapping=TextWrapping.NoWrap;company.TextTrimming=TextTrimming.CharacterEllipsis;company.Foreground=new SolidColorBrush(Color.FromRgb(182,213,209));sidebarHeader.Children.Add(company);DockPanel.SetDock(sidebarHeader,Dock.Top);_sidebar.Children.Add(sidebarHeader);
var nav=new StackPanel();
AddNav(nav,"◈  الرئيسية",Dashboard,"Dashboard");
// Accountants get no point-of-sale entry.
if(store.User.Role is "admin" or "cashier")AddNav(nav,"▦  نقطة البيع",Pos,"POS");
// A cashier's "Contacts" entry opens customer collections only. Admins and accountants get the
// full contacts page under the same automation id, so Ctrl lookups stay consistent.
if(store.User.Role=="cashier" && store.CanCollectCustomerPayments())AddNav(nav,"◉  العملاء",CustomerCollections,"Contacts");
if(store.User.Role is "admin" or"accountant"){AddNav(nav,"▤  الأصناف والمخزون",Products,"Products");AddNav(nav,"▧  المستودعات والجرد",Inventory,"Inventory");AddNav(nav,"▧  المشتريات",Purchases,"Purchases");AddNav(nav,"◉  العملاء والموردون",Contacts,"Contacts");AddNav(nav,"◫  الأصول الثابتة",Assets,"Assets");AddNav(nav,"≋  المحاسبة",Accounting,"Accounting");AddNav(nav,"↗  التقارير",Reports,"Reports");}
AddNav(nav,"▣  الفواتير",Invoices,"Invoices");AddNav(nav,"◷  الصندوق والورديات",Cash,"Cash");AddNav(nav,"⚙  الإعدادات",Settings,"Settings");
var signOut=Ui.Button(L.IsEnglish?"Sign out":"تسجيل الخروج",SignOut,true,"SidebarSignOut");signOut.Foreground=Brushes.White;signOut.SetResourceReference(Control.BackgroundProperty,"NavSelected");signOut.Margin=new(10,8,10,12);signOut.MinHeight=48;AutomationProperties.SetName(signOut,L.IsEnglish?"Sign out":"تسجيل الخروج");DockPanel.SetDock(signOut,Dock.Bottom);_sidebar.Children.Add(signOut);_sidebar.Children.Add(Ui.Scroll(nav));
shell.Children.Add(_sidebar);
var main=new Grid{FlowDirection=FlowDirection.LeftToRight};Grid.SetColumn(main,1);AutomationProperties.SetAutomationId(main,"Workspace");
var body=new DockPanel{Margin=new(16,8,16,8),FlowDirection=L.Flow};
var header=new Grid{Margin=new(0,0,0,8)};AutomationProperties.SetAutomationId(header,"MainHeader");header.ColumnDefinitions.Add(new(){Width=GridLength.Auto});header.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});header.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
// In compact layout the button flips the temporary open flag. Otherwise it stores the persistent
// sidebar preference through the store. Either way, `ApplySidebarVisibility` is then called.
_sidebarToggle=Ui.Button("☰",()=>{if(CompactShell)_compactSidebarOpen=!_compactSidebarOpen;else _store.SetSidebarVisible(!_store.SidebarVisible);ApplySidebarVisibility();},true,"ToggleSidebar");_sidebarToggle.MinWidth=46;_sidebarToggle.Padding=new(10);_sidebarToggle.FontSize=22;_sidebarToggle.VerticalAlignment=VerticalAlignment.Top;header.Children.Add(_sidebarToggle);
// These values replace the padding, font size and alignment set on the line above.
_sidebarToggle.MinHeight=40;_sidebarToggle.Padding=new(8,4,8,4);_sidebarToggle.FontSize=20;_sidebarToggle.VerticalAlignment=VerticalAlignment.Center;
_title.VerticalAlignment=VerticalAlignment.Center;_title.TextWrapping=TextWrapping.NoWrap;_title.TextTrimming=TextTrimming.CharacterEllipsis;Grid.SetColumn(_title,1);header.Children.Add(_title);
// Currencies are the keys of `Ui.CurrencyRates` in sorted order. The selection is set before the
// handler is attached, so the initial value does not trigger a refresh.
_viewCurrency.ItemsSource=Ui.CurrencyRates.Keys.OrderBy(c=>c).ToArray();_viewCurrency.SelectedItem=store.Currency;AutomationProperties.SetAutomationId(_viewCurrency,"DisplayCurrency");
// Non-string selections are ignored. A valid one changes the display currency and redraws the
// current page.
_viewCurrency.SelectionChanged+=(_,_)=>{if(_viewCurrency.SelectedItem is string c){Ui.DisplayCurrency=c;_refresh?.Invoke();}};
_viewCurrency.ToolTip=L.T("عملة عرض المبالغ");AutomationProperties.SetName(_viewCurrency,"عملة عرض المبالغ");
var controls=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
controls.Children.Add(_viewCurrency);SubscriptionButton(controls);
// Only admins get the exchange-rate button. The null for other roles is filtered out below.
var rate=store.User.Role=="admin"?Button("أسعار الصرف","إدارة أسعار الصرف",DollarRateDialog,"DollarRate"):null;
var appearance=Button("ألوان","ألوان البرنامج",ThemeDialog,"Appearance");
var refresh=Button("تحديث","تحديث الصفحة",()=>_refresh?.Invoke(),"Refresh");
foreach(var headerButton in new[]{rate,appearance,refresh})if(headerButton!=null)controls.Children.Add(headerButton);
Grid.SetColumn(controls,2);header.Children.Add(controls);
DockPanel.SetDock(header,Dock.Top);body.Children.Add(header);body.Children.Add(_content);main.Children.Add(body);
Panel.SetZIndex(_scanNotice,20);main.Children.Add(_scanNotice);shell.Children.Add(main);Content=shell;
ApplySidebarVisibility();
bool? compactStyles=null;
SizeChanged+=UpdateShellLayout;
body.SizeChanged+=UpdateShellLayout;
// On each tick the idle time is compared with the `auto_lock_minutes` setting, parsed
// culture-invariantly. With a setting of "5", the window locks on the first tick after five
// minutes without recorded input.
_timer.Tick+=(_,_)=>{if(_store.User!=null&&DateTime.Now-_lastInput>TimeSpan.FromMinutes(int.Parse(_store.Setting("auto_lock_minutes"),System.Globalization.CultureInfo.InvariantCulture)))Lock();};
// `PreProcessInput` is removed on close, because `InputManager.Current` outlives this window.
InputManager.Current.PreProcessInput+=OnInput;_timer.Start();Closed+=(_,_)=>{_timer.Stop();_scanNotice.Dismiss();InputManager.Current.PreProcessInput-=OnInput;};
Closing+=(_,e)=>{
// `SwitchCompany` set by a failed unlock or a smoke finish bypasses the exit prompt. Declining the
// prompt cancels the close.
if(!SwitchCompany&&!ConfirmExit()){e.Cancel=true;return;}
// A close-time snapshot is written only for admins and accountants, outside smoke runs, and after
// the window has loaded. After a lock logout `User` is null, so none is taken then. The name is
// the database file name, "-close-", a second-resolution timestamp and six GUID hex characters,
// which avoids clashes within one second. A failure is logged and does not block closing.
if(!App.IsSmoke&&!e.Cancel&&IsLoaded&&_store.User?.Role is "admin" or "accountant"){try{var folder=System.IO.Path.Combine(App.Data,"Backups");System.IO.Directory.CreateDirectory(folder);_store.Snapshot(System.IO.Path.Combine(folder,System.IO.Path.GetFileNameWithoutExtension(_store.Path)+"-close-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")[..6]+".snapshot"));}catch(Exception ex){App.Log(ex);}}
};NavigationKeys();Loaded+=(_,_)=>Ui.Try(()=>{AutoBackup();Dashboard();});}
/// <summary>
/// Any role other than admin or accountant falls through to the cashier label.
/// </summary>
static string RoleLabel(string r)=>r switch{"admin"=>"مدير النظام","accountant"=>"محاسب",_=>"أمين صندوق"};
}
