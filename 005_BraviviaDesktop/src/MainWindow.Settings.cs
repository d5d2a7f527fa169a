/*
 * Builds the settings area of the main window: a hub page of tiles, one page per section, and the
 * modal forms those pages open. The hub's tiles lead to OpenSettingsSection, which checks the
 * user's role, builds the section's cards and sets _refresh so the same section can be rebuilt
 * later. Each form checks its input, throws BusinessException with a message when a rule fails,
 * and writes through _store. Most save callbacks then call OpenSettingsSection or _refresh, so the
 * page on screen shows the stored values again.
 */
using Microsoft.Win32;
using Bravivia.Core;
using Bravivia.Infrastructure;
using Bravivia.Desktop;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;


namespace Bravivia.Desktop;

public sealed partial class MainWindow : Window
{
    // The receipt's paper size now lives in the hub; re-render on return.
    internal FormWindow ReceiptSettingsForm() => new("شكل الفاتورة", new[]
    {
        new Field("paper", "مقاس الورق الافتراضي", _store.ReceiptPaper,
            new[] { new Choice("A4", "فاتورة A4"), new Choice("80mm", "إيصال حراري 80 مم") }),
        new Field("payments", "إظهار تفاصيل الدفع في الفاتورة", _store.ReceiptShowPayments ? "1" : "0", Yes: true)
    }, f =>
    {
        // The payments field is a yes/no field holding "1" or "0", so it is turned into a bool
        // here. Reopening the printing section afterwards rebuilds its summary, so the new paper
        // size shows at once.
        _store.SaveReceiptPreferences(f.Get("paper"), f.Get("payments") == "1");
        OpenSettingsSection("printing");
    }, this);

    /// <summary>
    /// A null userId means the signed-in user is changing their own PIN, which adds a
    /// current-password field. A value targets another user's row, and no password is asked for.
    /// </summary>
    internal FormWindow UserPinForm(long? userId = null)
    {
        List<Field> fields = [];
        if (userId is null)
            // Changing your own PIN requires your password.
            fields.Add(new Field("password", "كلمة المرور الحالية", "", Password: true));
        fields.AddRange(new[]
        {
            new Field("pin", "رمز PIN جديد — من 4 إلى 8 أرقام", "", Password: true),
            new Field("confirm", "تأكيد رمز PIN", "", Password: true),
            new Field("remove", "إزالة رمز PIN", "0", Yes: true)
        });
        // For another user, the name comes from the Users() table. Single throws if no row, or
        // more than one row, has that number in "الرقم". The cast requires that column to hold a
        // long.
        string name = userId is null ? _store.User.Name : _store.Users().Rows.Cast<DataRow>().Single(r => (long)r["الرقم"] == userId)["الاسم"].ToString()!;
        return new FormWindow("تعيين / تغيير PIN — " + name, fields, f =>
        {
            bool removing = f.Get("remove") == "1";
            // Removing while either PIN field holds text is rejected, so the form never has to
            // choose between removing and setting.
            if (removing && (f.Get("pin").Length > 0 || f.Get("confirm").Length > 0))
                throw new BusinessException("أفرغ حقلي الرمز عند اختيار إزالته.");
            // Only the match between the two entries is checked here, and only on their
            // NormalizePin forms. Two entries that differ only in what NormalizePin changes count
            // as equal.
            if (!removing && Passwords.NormalizePin(f.Get("pin")) != Passwords.NormalizePin(f.Get("confirm")))
                throw new BusinessException("رمزا PIN غير متطابقين.");
            // A null PIN is what tells SetOwnPin and SetUserPin to remove the PIN. When setting,
            // the raw text of the first field is passed, not its normalized form.
            var pin = removing ? null : f.Get("pin");
            if (userId is null)
                _store.SetOwnPin(f.Get("password"), pin);
            else
                _store.SetUserPin(userId.Value, pin);
            // _refresh rebuilds whichever page last set it. When OpenSettingsSection set it, that
            // is the current settings section.
            _refresh?.Invoke();
        }, this, "حفظ PIN", "للدخول بالرمز: اختر اسم المستخدم ثم حدد «دخول سريع برمز PIN» في شاشة الدخول. يمكن إبقاء الأصفار في أول الرمز.");
    }

    /// <summary>
    /// The stored flag is shown as "1"/"0" in a yes/no field and saved back as a bool. Reopening
    /// the POS section then refreshes its allowed/not-allowed summary line.
    /// </summary>
    internal FormWindow NegativeStockSettingsForm() => new("البيع بالمخزون السالب",
        [new Field("negative", "السماح بالبيع عندما لا يكفي المخزون",
            _store.AllowNegativeStock ? "1" : "0", Yes: true)],
        f =>
        {
            _store.SetAllowNegativeStock(f.Get("negative") == "1");
            OpenSettingsSection("pos");
        }, this, "حفظ",
        "يشمل الأصناف ومكونات الوصفات. تُقدّر تكلفة النقص من آخر تكلفة معروفة، أو صفر إن لم توجد. عند التوريد يُثبت الفرق في حساب فروق المخزون والتكلفة. إيقاف الخيار يمنع مبيعات جديدة تتجاوز الرصيد.");

    /// <summary>
    /// The tax field shows tax_bps as a percent: a stored "1525" becomes 15.25. int.Parse throws if
    /// the stored setting is not an integer.
    /// </summary>
    private void SettingsDialog() =>
        new FormWindow("إعدادات الشركة", new[]
        {
            new Field("company", "اسم الشركة", _store.Company), new Field("address", "العنوان", _store.Setting("address")),
            new Field("phone", "الهاتف", _store.Setting("phone")), new Field("taxnumber", "الرقم الضريبي", _store.Setting("tax_number")),
            new Field("tax", "الضريبة % — أسعار الأصناف لا تشملها", ((decimal)int.Parse(_store.Setting("tax_bps"), System.Globalization.CultureInfo.InvariantCulture) / 100).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new Field("footer", "عبارة نهاية الفاتورة", _store.Setting("receipt_footer")),
            new Field("lock", "قفل تلقائي بعد دقائق", _store.Setting("auto_lock_minutes"))
        }, f =>
        {
            decimal tax = f.Number("tax"), lockMinutes = f.Number("lock");
            // Rounding compares the value with itself to enforce at most two decimals for tax and
            // a whole number for the lock. For example, 15.25 passes, while 15.255 rounds to 15.26
            // and is rejected.
            if (decimal.Round(tax, 2) != tax || decimal.Round(lockMinutes, 0) != lockMinutes || tax < 0 || tax > 100 || lockMinutes < 1 || lockMinutes > 120)
                throw new BusinessException("الضريبة من 0 إلى 100 بمنزلتين، ومدة القفل عدد صحيح من 1 إلى 120.");
            // Because of the check above, tax * 100 is exact: 15.25 becomes 1525. The exchange
            // rate is not edited in this form, so the currently stored value is read and passed
            // back unchanged.
            _store.SaveSettings(f.Get("company"), f.Get("address"), f.Get("phone"), f.Get("taxnumber"),
                (int)(tax * 100), decimal.Parse(_store.Setting("exchange_rate"), System.Globalization.CultureInfo.InvariantCulture),
                f.Get("footer"), (int)lockMinutes);
            // Saving settings can change what the currency configuration reads, so the currency
            // picker is rebuilt before the window title and the section are refreshed.
            UpdateCurrencyOptions();
            Title = L.T("ميزان — ") + _store.Company;
            OpenSettingsSection("company");
        }, this).ShowDialog();

    /// <summary>
    /// Reloads Ui's currency configuration from the store and refills the view-currency picker with
    /// the codes sorted alphabetically. The previous display currency stays selected if it still
    /// exists; otherwise the selection falls back to the base currency.
    /// </summary>
    internal void UpdateCurrencyOptions()
    {
        Ui.ConfigureCurrency(_store);
        string selected = Ui.DisplayCurrency ?? _baseCurrency;
        _viewCurrency.ItemsSource = Ui.CurrencyRates.Keys.OrderBy(c => c).ToArray();
        _viewCurrency.SelectedItem = Ui.CurrencyRates.ContainsKey(selected) ? selected : _baseCurrency;
    }

    /// <summary>
    /// The callback runs the same picker rebuild plus a page refresh, so rates changed in the
    /// currency window show up in the open page.
    /// </summary>
    private void DollarRateDialog() => new CurrencySettingsWindow(this, _store,
        () => { UpdateCurrencyOptions(); _refresh?.Invoke(); }).ShowDialog();

    /// <summary>
    /// One button is built per palette in Themes.Palettes. A click stores the theme, applies it at
    /// once and refreshes the page. The dialog stays open, so several themes can be tried in turn.
    /// </summary>
    private void ThemeDialog()
    {
        var w = new Window { Owner = this, Title = L.T("ألوان البرنامج — اختر لونك"), Width = 720, Height = 450,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new WrapPanel { Margin = new Thickness(20) };
        foreach (Palette p in Themes.Palettes)
        {
            var b = Ui.Button(p.Name, () => { _store.SetTheme(p.Id); Themes.Apply(p.Id); _refresh?.Invoke(); }, false, "Theme_" + p.Id);
            // Each button is painted with its palette's accent colour. ConvertFromString throws if
            // the accent string is not a colour WPF can parse.
            b.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(p.Accent));
            b.Width = 150; b.Height = 62; panel.Children.Add(b);
        }
        w.Content = Ui.Scroll(panel);
        w.ShowDialog();
    }

    private void UserDialog(DataRowView? r)
    {
        // When the cloud identity settings take over user management, the local user form is not
        // shown at all.
        if (OpenCloudIdentitySettings())
            return;
        new FormWindow(r is null ? "مستخدم جديد" : "تعديل مستخدم", new[]
        {
            new Field("username", "اسم المستخدم", r?["المستخدم"].ToString() ?? ""),
            new Field("name", "الاسم", r?["الاسم"].ToString() ?? ""),
            new Field("password", r is null ? "كلمة المرور (8 أحرف على الأقل)" : "كلمة المرور الجديدة (فارغة للإبقاء)", "", Password: true),
            new Field("pin", "رمز PIN جديد (4–8 أرقام، فارغ للإبقاء)", "", Password: true),
            new Field("clearPin", "إزالة رمز PIN", "0", Yes: true),
            new Field("role", "الدور", r?["الدور"].ToString() ?? "cashier", new[]{
                new Choice("admin", "مدير — جميع الصلاحيات"),
                new Choice("accountant", "محاسب — شراء وقيود وتقارير"),
                new Choice("cashier", "أمين صندوق — بيع وورديات فقط")}),
            new Field("active", "المستخدم نشط", r is null || Convert.ToInt64(r["نشط"]) == 1 ? "1" : "0", Yes: true)
        }, f =>
        {
            // Id 0 stands for a new user; an existing row passes its number. The password and PIN
            // fields are passed as typed, empty when left blank, and the labels tell the user that
            // blanks keep the current values.
            _store.SaveUser(r is null ? 0 : Convert.ToInt64(r["الرقم"]), f.Get("username"), f.Get("name"),
                f.Get("password"), f.Get("role"), f.Get("active") == "1", f.Get("pin"), f.Get("clearPin") == "1");
            OpenSettingsSection("users");
        }, this).ShowDialog();
    }

    private void BackupDialog() => new FormWindow("نسخة احتياطية مشفرة", new[]
    {
        new Field("password", "كلمة مرور النسخة — احتفظ بها للاستعادة", "", Password: true),
        new Field("confirm", "تأكيد كلمة المرور", "", Password: true)
    }, f =>
    {
        // The two passwords must match exactly, with no normalization, before a file is chosen. A
        // mismatch aborts before any dialog opens.
        if (f.Get("password") != f.Get("confirm")) throw new BusinessException("كلمتا المرور غير متطابقتين.");
        // The default file name joins the company database's file name with a local timestamp in
        // the yyyyMMdd-HHmmss format, so repeated backups do not collide.
        var s = new SaveFileDialog { Filter = "نسخة ميزان مشفرة (*.mzb)|*.mzb",
            FileName = $"{Path.GetFileNameWithoutExtension(_store.Path)}-{DateTime.Now:yyyyMMdd-HHmmss}.mzb" };
        // Cancelling the save dialog raises a BusinessException, so no backup is written and the
        // user sees the message.
        if (s.ShowDialog(f) != true) throw new BusinessException("اختر ملفًا لحفظ النسخة.");
        _store.Backup(s.FileName, f.Get("password")); L.Message("تم إنشاء النسخة المشفرة.");
    }, this, "إنشاء النسخة").ShowDialog();

    // Settings hub bilingual text
    private static string SettingsText(string ar, string en) => L.IsEnglish ? en : ar;

    /// <summary>
    /// Builds the hub page from the intro text, the subscription summary and the tiles. Tiles the
    /// local Tile function adds inside the admin-role block are shown to admins only. The
    /// currencies tile is given DollarRateDialog as a direct action.
    /// </summary>
    private void SettingsHub()
    {
        var p = new StackPanel { Margin = new Thickness(4) };
        AutomationProperties.SetAutomationId(p, "SettingsHub");
        var intro = Ui.Text(SettingsText(
            "اختر ما تريد تعديله. كل قسم يفتح إعداداته الخاصة.",
            "Choose a section to manage its settings."), 14);
        intro.Foreground = Ui.Muted;
        p.Children.Add(intro);
        // The subscription summary is added only for the admin role, the same role that sees the
        // admin tiles below.
        if (_store.User.Role == "admin") p.Children.Add(SettingsSubscriptionSummary());
        var tiles = new WrapPanel { Margin = new Thickness(0, 10, 0, 6) };
        AutomationProperties.SetAutomationId(tiles, "SettingsTiles");
        Tile("account", "حسابي والأمان", "Account & security",
            "كلمة المرور، PIN وتبديل الشركة", "Password, PIN and switching company", "◎");
        Tile("appearance", "المظهر واللغة", "Appearance & language",
            "الألوان، اللغة ووضع الشاشة", "Themes, language and screen mode", "◈");
        Tile("pos", "نقطة البيع", "Point of sale",
            "عرض الأسعار وترتيب الأصناف", "Card prices and product arrangement", "▦");
        if (_store.User.Role == "admin")
        {
            Tile("company", "بيانات الشركة", "Company details",
                "الاسم، العنوان والضرائب", "Name, address and taxes", "⌂");
            Tile("currencies", "العملات وأسعار الصرف", "Currencies & exchange rates",
                "العملة الثانوية وقيمة التحويل", "Secondary currency and conversion rates", "⇄",
                DollarRateDialog);
            Tile("users", "المستخدمون والصلاحيات", "Users & permissions",
                "حسابات الفريق وصلاحيات العمل", "Team accounts and access", "♙");
            Tile("printing", "الفواتير والطباعة", "Invoices & printing",
                "مقاس الفاتورة وتفاصيل الدفع", "Invoice size and payment details", "▤");
            Tile("data", "البيانات والمزامنة", "Data & synchronization",
                "الاتصال ومتابعة المزامنة", "Connection and synchronization status", "⇅");
            Tile("backup", "النسخ الاحتياطي والسجل", "Backups & activity",
                "حفظ نسخة ومراجعة العمليات", "Save a backup and review activity", "▣");
        }
        Tile("help", "المساعدة والتشغيل", "Help & getting started",
            "دليل العمل والطابعة وقارئ الباركود", "Workflow guide, printer and barcode reader", "?");
        // The tiles are refitted on every size change of their panel, so their layout follows the
        // window width.
        tiles.SizeChanged += (_, _) => FitSettingsTiles(tiles);
        p.Children.Add(tiles);
        SetPage(L.T("الإعدادات"), Ui.Scroll(p), Settings);

        // Each tile gets a new SettingsScope, but all of them share this owner and the same tiles
        // panel, which the local function captures.
        void Tile(string section, string arTitle, string enTitle, string arText, string enText, string icon, Action? direct = null) =>
            new SettingsScope { owner = this, tiles = tiles }.AddTile(section, arTitle, enTitle, arText, enText, icon, direct);
    }

    /// <summary>
    /// Account, appearance, point of sale and help are open to every role; every other section,
    /// including unknown names, needs admin. The check runs on every call, so form callbacks that
    /// reopen a section go through it too.
    /// </summary>
    internal void OpenSettingsSection(string section)
    {
        bool admin = _store.User.Role == "admin";
        bool personalSecurity = section is "account" or "appearance" or "pos" or "help";
        if (!personalSecurity && !admin)
            throw new BusinessException(SettingsText("هذا القسم متاح للمدير فقط.", "Only an administrator can open this section."));
        // Currencies has no page of its own: it opens the currency dialog and returns, leaving the
        // current page and _refresh unchanged.
        if (section == "currencies") { DollarRateDialog(); return; }
        var p = new StackPanel { Margin = new Thickness(4) };
        AutomationProperties.SetAutomationId(p, "SettingsSection_" + section);
        var back = Ui.Button(SettingsText("العودة إلى الإعدادات", "Back to settings"), Settings, automationId: "SettingsBack");
        back.HorizontalAlignment = L.IsEnglish ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        p.Children.Add(back);
        // An unknown section name throws here, before SetPage, so the page already on screen
        // stays.
        string title = section switch
        {
            "account" => SettingsText("حسابي والأمان", "Account & security"),
            "appearance" => SettingsText("المظهر واللغة", "Appearance & language"),
            "pos" => SettingsText("نقطة البيع", "Point of sale"),
            "company" => SettingsText("بيانات الشركة", "Company details"),
            "users" => SettingsText("المستخدمون والصلاحيات", "Users & permissions"),
            "printing" => SettingsText("الفواتير والطباعة", "Invoices & printing"),
            "data" => SettingsText("البيانات والمزامنة", "Data & synchronization"),
            "backup" => SettingsText("النسخ الاحتياطي والسجل", "Backups & activity"),
            "help" => SettingsText("المساعدة والتشغيل", "Help & getting started"),
            _ => throw new BusinessException("Unknown settings section."),
        };
        switch (section)
        {
            case "account":
                p.Children.Add(PersonalSettings());
                break;
            case "appearance":
                // After a language change the picker's callback reopens this section, so its text
                // is built again in the new language.
                p.Children.Add(Ui.Card(Ui.Row(Ui.Text("لغة الواجهة", 18, true), L.LanguagePicker(() => OpenSettingsSection("appearance")))));
                p.Children.Add(Ui.Card(Ui.Row(Ui.Text("عرض البرنامج", 18, true), FullScreenMode.ToggleButton(this, "ToggleFullScreen"),
                    Ui.Text("Windows + D يعرض سطح المكتب. عند العودة تظهر أزرار النافذة.", 13, false))));
                p.Children.Add(ThemeChoices());
                break;
            case "pos":
                // Selling and stock settings are materially part of the same POS workflow.
                p.Children.Add(PosAppearanceSettings());
                // Non-admins see only the appearance part of point of sale. The negative-stock
                // card is added only for admins.
                if (admin)
                {
                    var sale = new StackPanel();
                    sale.Children.Add(Ui.Text("البيع والمخزون", 21, bold: true));
                    sale.Children.Add(Ui.Text("البيع على المكشوف: " + (_store.AllowNegativeStock
                        ? "مسموح — يمكن أن يصبح رصيد الصنف أو المكونات سالبًا"
                        : "غير مسموح — يلزم توفر المخزون"), 15));
                    sale.Children.Add(Ui.Button("إعداد البيع بالمخزون السالب", () => NegativeStockSettingsForm().ShowDialog(), automationId: "NegativeStockSettings"));
                    p.Children.Add(Ui.Card(sale));
                }
                break;
            case "company":
                var company = new StackPanel();
                company.Children.Add(Ui.Text(_store.Company, 23, bold: true));
                company.Children.Add(Ui.Text(SettingsText("العملة الأساسية: ", "Base currency: ") + _baseCurrency, 16, bold: true));
                // This uses the same tax_bps conversion as the company form, so the percent shown
                // matches what that form displays.
                company.Children.Add(Ui.Text(SettingsText("الضريبة: ", "Tax: ") + ((decimal)int.Parse(_store.Setting("tax_bps"), System.Globalization.CultureInfo.InvariantCulture) / 100).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%", 14));
                company.Children.Add(Ui.Button("تعديل إعدادات الشركة", SettingsDialog, automationId: "EditCompanySettings"));
                p.Children.Add(Ui.Card(company));
                break;
            case "users":
                // Role permissions are part of the account-management workflow.
                p.Children.Add(SettingsUsersSection());
                break;
            case "printing":
                var receipt = new StackPanel();
                receipt.Children.Add(Ui.Text("الفواتير والطباعة", 21, bold: true));
                // Any stored paper value other than "80mm" is displayed as A4.
                receipt.Children.Add(Ui.Text(SettingsText("مقاس الفاتورة الافتراضي: ", "Default invoice size: ") + (_store.ReceiptPaper == "80mm"
                    ? SettingsText("إيصال حراري 80 مم", "80 mm thermal receipt") : "A4"), 15));
                receipt.Children.Add(Ui.Text("بيانات الشركة وعبارة نهاية الفاتورة من إعدادات الشركة. اختر الطابعة من معاينة الفاتورة.", 14));
                receipt.Children.Add(Ui.Button("إعداد شكل الفاتورة", () => ReceiptSettingsForm().ShowDialog(), automationId: "ReceiptSettings"));
                p.Children.Add(Ui.Card(receipt));
                break;
            case "data":
                p.Children.Add(DatabaseSettingsCard());
                break;
            case "backup":
                var protection = new StackPanel();
                protection.Children.Add(Ui.Text("حماية البيانات", 21, bold: true));
                protection.Children.Add(Ui.Text("نسخة مشفرة بكلمة مرور يمكنك نقلها إلى قرص آخر. الاستعادة تنشئ ملف شركة جديدًا من شاشة الدخول.", 14));
                protection.Children.Add(Ui.Row(
                    Ui.Button("نسخة احتياطية مشفرة", BackupDialog, automationId: "Backup"),
                    Ui.Button("سجل العمليات", () => ShowTable("سجل العمليات", _store.AuditLog()),
                        automationId: "SettingsAuditLog")));
                protection.Children.Add(Ui.Text("ملف الشركة ولقطات النسخ التلقائية غير مشفرة. احمِ مجلد البرنامج. تُنشأ لقطة يومية عند دخول المدير أو المحاسب ولقطة إضافية عند إغلاق الجلسة.", 12));
                p.Children.Add(Ui.Card(protection));
                break;
            case "help":
                p.Children.Add(SettingsHelpSection());
                break;
        }
        SetPage(L.T("الإعدادات") + " · " + title, Ui.Scroll(p), Settings);
        // _refresh is set last, after the page is shown, so forms opened from this section rebuild
        // it with the current stored values.
        _refresh = () => OpenSettingsSection(section);
    }

    /// <summary>
    /// The grid shows the Users() table. The PIN and discount buttons read the "الرقم" column of
    /// the selected row, and edit and F2 pass the whole selected row to UserDialog.
    /// </summary>
    private UIElement SettingsUsersSection()
    {
        var p = new StackPanel();
        p.Children.Add(Ui.Text("المستخدمون والصلاحيات", 21, bold: true));
        var grid = Ui.Grid(_store.Users());
        AutomationProperties.SetAutomationId(grid, "UserList");
        grid.Height = 320;
        p.Children.Add(grid);
        // The selected row's "الرقم" goes to ShowUserPin.
        p.Children.Add(Ui.Button("تعيين / تغيير PIN للمستخدم", () => ShowUserPin(Ui.Selected(grid, "الرقم")), automationId: "SetUserPIN"));
        p.Children.Add(Ui.Row(
            Ui.Button("مستخدم جديد", () => UserDialog(null), automationId: "NewSettingsUser"),
            Ui.Button("تعديل المستخدم", () =>
            {
                // Editing needs a selected row; otherwise a BusinessException asks the user to
                // pick one.
                if (grid.SelectedItem is not DataRowView r) throw new BusinessException("اختر مستخدمًا.");
                UserDialog(r);
            }, automationId: "EditSettingsUser"),
            Ui.Button("تغيير كلمة مروري", ShowOwnPassword)));
        p.Children.Add(Ui.Button("صلاحيات الخصم والتحصيل", () => DiscountPermissionDialog(Ui.Selected(grid, "الرقم")), automationId: "UserDiscountPermission"));
        // F2 and Ctrl+K repeat the edit and PIN buttons, with the same checks on the selected row.
        KeyboardActions.Configure(grid, new RowAction("تعديل المستخدم", () =>
        {
            if (grid.SelectedItem is not DataRowView r) throw new BusinessException("اختر مستخدمًا.");
            UserDialog(r);
        }, System.Windows.Input.Key.F2),
            new RowAction("تعيين / تغيير PIN", () => ShowUserPin(Ui.Selected(grid, "الرقم")), System.Windows.Input.Key.K, System.Windows.Input.ModifierKeys.Control));
        return Ui.Card(p);
    }

    private UIElement SettingsHelpSection()
    {
        var p = new StackPanel();
        p.Children.Add(Ui.Text(SettingsText("ابدأ بسهولة", "Get started"), 22, bold: true));
        p.Children.Add(Ui.Row(
            Ui.Button("دليل دورة العمل من البداية للنهاية", OpenWorkflowGuide, automationId: "WorkflowGuide"),
            Ui.Button("اختصار سطح المكتب", CreateDesktopShortcut, automationId: "CreateShortcut"),
            Ui.Button("تجربة صوت نقطة البيع", CashSound.Play, automationId: "TestCashSound")));
        p.Children.Add(Ui.Text(SettingsText(
            "قارئ الباركود: وضع لوحة المفاتيح مع Enter. الطابعة: تعريف Windows والطباعة من معاينة الفاتورة.",
            "Barcode reader: keyboard mode with Enter. Printer: install its Windows driver and print from the invoice preview."), 14));
        // With no active database profile, the portable folder-copy advice is shown. Otherwise the
        // text explains that copying the program folder does not move the MySQL database.
        p.Children.Add(Ui.Text(App.ActiveDatabaseProfile is null
            ? SettingsText("لنقل النسخة المحمولة، أغلق البرنامج ثم انسخ مجلده كاملًا بما فيه Data. احتفظ بنسخة احتياطية قبل النقل.",
                "To transfer the portable copy, close Bravivia and copy its complete folder including Data. Keep a backup before moving it.")
            : SettingsText("لنقل الشركة، استخدم نسخة احتياطية مشفرة أو اربط الجهاز الجديد بالشركة السحابية. نسخ مجلد البرنامج وحده لا ينقل قاعدة MySQL.",
                "To transfer a company, use an encrypted backup or connect the new device to its cloud company. Copying the program folder alone does not transfer its MySQL database."), 14));
        return Ui.Card(p);
    }

}
