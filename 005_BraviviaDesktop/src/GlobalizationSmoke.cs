/*
 * Runs bilingual smoke checks through the supplied `check` callback, each check throwing on
 * failure. First it checks English translation of labels and messages, and that raw user text and
 * stored column keys are left alone. It then opens login, database wizard, registration and
 * subscription windows off-screen at 640 pixels wide, asserts their layout and saves PNG captures
 * into `folder`. Next it checks per-currency amount precision. Finally it runs a EUR/USD checkout
 * and invoice export against a fresh store shown through a `MainWindow`. Language and display
 * currency are shared static state, so the outer `finally` puts them back whatever fails.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Windows.Automation;
using Controls = System.Windows.Controls;
using System.Windows.Media.Imaging;
using Bravivia.Core;
using Bravivia.Infrastructure;

namespace Bravivia.Desktop;

/// <summary>Bilingual geometry, writing, money and persistent-currency checks. Stored raw values are never translated.</summary>
internal static class GlobalizationSmoke
{
    /// <summary>
    /// Walks the visual tree depth-first, yielding the root before its children, lazily and by
    /// recursion. Only elements already in the visual tree are found, so callers update layout
    /// before searching.
    /// </summary>
    private static IEnumerable<System.Windows.DependencyObject> Tree(System.Windows.DependencyObject root)
    {
        yield return root;
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in Tree(System.Windows.Media.VisualTreeHelper.GetChild(root, i))) yield return child;
    }
    /// <summary>
    /// `Single` makes each lookup an assertion too: it throws when no element, or more than one,
    /// carries the automation id.
    /// </summary>
    private static T Find<T>(System.Windows.Window window, string id) where T : System.Windows.DependencyObject =>
        Tree(window).OfType<T>().Single(x => AutomationProperties.GetAutomationId(x) == id);

    /// <summary>
    /// Saves the window as a PNG at its current rendered size.
    /// </summary>
    private static void Render(System.Windows.Window window, string path)
    {
        // Invoking an empty action at ApplicationIdle waits until every higher-priority dispatcher
        // job, such as layout, loading and rendering, has run, so the capture is not of a
        // half-built window.
        window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
        // At 96 DPI one device-independent unit is one pixel, so the bitmap matches `ActualWidth`
        // × `ActualHeight`. The int casts drop any fractional part.
        var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    public static void Run(Action<string, Action> check, string folder)
    {
        // The display currency is changed by several checks below and is restored from this value
        // in the outer `finally`.
        var savedCurrency = Ui.DisplayCurrency;
        try
        {
            L.SetLanguage("en", save: false);
            check("English labels and dynamic business errors translate without changing stored keys", () =>
            {
                // `Ui.Text`, `Ui.Button` and `L.T` must translate their Arabic keys. The last
                // message carries a runtime amount, so only its translated prefix is compared.
                if (Ui.Text("حفظ").Text != "Save" || (string)((Controls.ContentControl)Ui.Button("إلغاء", () => { })).Content != "Cancel" ||
                    L.T("اسم المستخدم أو كلمة المرور غير صحيح.") != "Incorrect username or password." ||
                    !L.T("المتبقي على العميل: 1,000 EUR").StartsWith("Customer owes:")) throw new Exception("Translation missing");
                // `RawText` is for user-entered content and must come back byte-for-byte
                // unchanged.
                if (Ui.RawText("الربح").Text != "الربح") throw new Exception("User content changed");
                var raw = new DataTable(); raw.Columns.Add("الصنف"); raw.Columns.Add("الإجمالي", typeof(long));
                raw.Rows.Add("Arabic product", 12345L);
                Ui.DisplayCurrency = "EUR";
                // The column name must stay the stored Arabic key and only the values are
                // formatted. The stored long 12345 is expected to appear as "123.45" for EUR, i.e.
                // as minor units with two decimals.
                var display = Ui.Display(raw, "EUR", "الإجمالي");
                if (!display.Columns.Contains("الإجمالي") || (string)display.Rows[0]["الإجمالي"] != "123.45") throw new Exception("Stored keys or decimal values changed");
            });

            check("English login and database wizard fit a 640 pixel screen", () =>
            {
                // Placing the window at -20000 and hiding it from the taskbar lets it be shown and
                // laid out for real without appearing on screen. The same pattern is used for
                // every window in this class.
                var login = new LoginWindow { WindowState = System.Windows.WindowState.Normal, Width = 640, Height = 600, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false };
                login.Show();
                login.UpdateLayout();
                try
                {
                    if (login.FlowDirection != System.Windows.FlowDirection.LeftToRight || !Tree(login).OfType<Controls.TextBlock>().Any(t => t.Text == "Welcome to Bravivia")) throw new Exception("English login direction or heading incorrect");
                    Render(login, Path.Combine(folder, "global-login-en.png"));
                    var wizard = new DatabaseWizard(login, null, DatabaseMode.Local) { WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -20000, Top = -20000, Width = 640, Height = 600, ShowInTaskbar = false };
                    wizard.Show();
                    try
                    {
                        Render(wizard, Path.Combine(folder, "global-database-en.png"));
                        // A threshold of 140 entries checks that the wizard offers a broad global
                        // currency list rather than a handful.
                        if (wizard.FlowDirection != System.Windows.FlowDirection.LeftToRight || Find<Controls.ComboBox>(wizard, "DatabaseCurrency").Items.Count < 140) throw new Exception("Wizard language/currencies missing");
                    }
                    finally { wizard.Close(); }
                }
                finally { login.Close(); }
            });

            check("Database onboarding shows only the fields and actions for the selected mode", () =>
            {
                var login = new LoginWindow { WindowState = System.Windows.WindowState.Normal, Width = 640, Height = 600, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false };
                login.Show();
                try
                {
                    var wizard = new DatabaseWizard(login, null, DatabaseMode.Local) { Width = 640, Height = 600, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false };
                    wizard.Show();
                    try
                    {
                        var mode = Find<Controls.ComboBox>(wizard, "DatabaseMode");
                        var company = Find<Controls.TextBox>(wizard, "DatabaseCompany");
                        var currency = Find<Controls.ComboBox>(wizard, "DatabaseCurrency");
                        var password = Find<PasswordInput>(wizard, "DatabaseAdminPassword");
                        var create = Find<Controls.Button>(wizard, "DatabaseCreate");
                        var initialize = Find<Controls.Button>(wizard, "DatabaseInitialize");
                        var apply = Find<Controls.Button>(wizard, "DatabaseApply");

                        // Each mode change is followed by `UpdateLayout` so that `IsVisible`
                        // reflects the new selection before it is asserted.
                        mode.SelectedValue = "Hybrid";
                        wizard.UpdateLayout();
                        // In Hybrid mode only the admin password and an apply button labelled
                        // "Connect company" may stay. Company, currency, create and initialize
                        // must all be hidden.
                        if (company.IsVisible || currency.IsVisible || create.IsVisible || initialize.IsVisible || !password.IsVisible || !object.Equals(apply.Content, "Connect company"))
                            throw new Exception("Hybrid setup presents irrelevant creation fields or actions.");
                        if (!Tree(wizard).OfType<Controls.TextBlock>().Any(t => t.IsVisible && t.Text.StartsWith("Use one password for this company")))
                            throw new Exception("Shared password guidance missing.");
                        Render(wizard, Path.Combine(folder, "global-database-hybrid-en.png"));

                        // Cloud mode hides the password as well, and the apply button is
                        // relabelled "Open cloud app".
                        mode.SelectedValue = "Cloud";
                        wizard.UpdateLayout();
                        if (password.IsVisible || create.IsVisible || initialize.IsVisible || !object.Equals(apply.Content, "Open cloud app"))
                            throw new Exception("Cloud setup presents local database actions.");

                        // Switching back to Local must show every field again, which proves the
                        // mode changes can be undone and not just applied once.
                        mode.SelectedValue = "Local";
                        wizard.UpdateLayout();
                        if (!company.IsVisible || !currency.IsVisible || !password.IsVisible || !create.IsVisible || !initialize.IsVisible)
                            throw new Exception("Local setup fields were not restored.");
                    }
                    finally { wizard.Close(); }
                }
                finally { login.Close(); }
            });

            foreach (var language in new[] { "en", "ar" })
            {
                // The language is set before `check` is called, so each pass builds its windows in
                // that language and its captures get a language suffix.
                L.SetLanguage(language, save: false);
                check("Cloud-first registration and renewal fit a 640 pixel screen in " + language, () =>
                {
                    var login = new LoginWindow { WindowState = System.Windows.WindowState.Normal, Width = 640, Height = 600, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false };
                    login.Show();
                    try
                    {
                        var registration = new CompanyRegistrationWindow(login) { Width = 640, Height = 600, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false };
                        registration.Show();
                        try
                        {
                            // The plan is applied before layout is measured, so the size
                            // assertions cover the window with plan details shown.
                            registration.ShowPlan(new CloudPlan(30, 20000, "USD", "whish", true));
                            registration.UpdateLayout();
                            // The register button must be visible and no wider than the window at
                            // 640 pixels. The email box must stay left-to-right even when the UI
                            // is Arabic.
                            if (Find<Controls.ComboBox>(registration, "RegistrationCurrency").Items.Count < 140 ||
                                !Find<Controls.Button>(registration, "RegisterCompany").IsVisible ||
                                Find<Controls.Button>(registration, "RegisterCompany").ActualWidth > registration.ActualWidth ||
                                Find<Controls.TextBox>(registration, "RegistrationEmail").FlowDirection != System.Windows.FlowDirection.LeftToRight)
                                throw new Exception("Registration layout or global currencies are missing.");
                            // Registration must not ask for a database host or name.
                            if (Tree(registration).OfType<Controls.TextBox>().Any(t => AutomationProperties.GetAutomationId(t) is "DatabaseHost" or "DatabaseName"))
                                throw new Exception("New companies should not require database connection details.");
                            Render(registration, Path.Combine(folder, "registration-" + language + "-640.png"));
                        }
                        finally { registration.Close(); }

                        var subscription = new SubscriptionWindow(login) { Width = 640, Height = 600, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false };
                        subscription.Show();
                        try
                        {
                            subscription.UpdateLayout();
                            // Opened from the signed-out login, renewal must offer tenant entry
                            // and sign-in, while purchase stays disabled until the account is
                            // verified.
                            if (!Find<Controls.TextBox>(subscription, "BillingTenant").IsVisible || !Find<Controls.Button>(subscription, "BillingSignIn").IsVisible || Find<Controls.Button>(subscription, "PurchaseSubscription").IsEnabled)
                                throw new Exception("Renewal must remain accessible from signed-out login but require account verification.");
                            Render(subscription, Path.Combine(folder, "subscription-" + language + "-640.png"));
                        }
                        finally { subscription.Close(); }
                    }
                    finally { login.Close(); }
                });
            }
            // The language loop ends in Arabic, so English is set again for the checks that
            // follow.
            L.SetLanguage("en", save: false);

            // Each row pairs an amount with the text expected for that currency's number of
            // decimals: none for JPY, three for KWD, four for CLF and two for EUR, each with
            // English group separators.
            foreach (var (currency, amount, expected) in new (string Currency, decimal Amount, string Expected)[]
            {
                ("JPY", 1234m, "1,234"), ("KWD", 1.234m, "1.234"),
                ("CLF", 1.2345m, "1.2345"), ("EUR", 1234.56m, "1,234.56")
            })
            {
                check("Desktop currency precision " + currency, () =>
                {
                    Ui.DisplayCurrency = currency;
                    // The invariant-culture string is parsed into minor units, and both the input
                    // and view formatters must return the same expected text.
                    var parsed = Ui.Minor(amount.ToString(CultureInfo.InvariantCulture), currency);
                    if (Ui.InputAmount(parsed, currency) != expected || Ui.ViewInput(parsed, currency) != expected)
                        throw new Exception("Wrong amount format: " + Ui.ViewInput(parsed, currency));
                    try
                    {
                        // One tenth of the currency's smallest unit (1 / Scale / 10) is added,
                        // which gives one decimal place more than the currency allows. Parsing
                        // must then throw `BusinessException`; any other outcome fails the check.
                        Ui.Minor((amount + 1m / CurrencyCatalog.Get(currency).Scale / 10m).ToString(CultureInfo.InvariantCulture), currency);
                        throw new Exception("Invalid precision accepted");
                    }
                    catch (BusinessException) { }
                });
            }

            // A GUID in the file name gives each run a new EUR-based database. The `using`
            // disposes it when the `try` block ends.
            using var store = Store.Create(Path.Combine(folder, $"global-eur-{Guid.NewGuid():N}.db"), "Global Company", "EUR", "admin", "GlobalSmoke123");
            store.Login("admin", "GlobalSmoke123");
            // USD is given a rate of 0.8 and made the secondary currency, so the payment window
            // offers both tenders.
            store.SetCurrencyRate("USD", 0.8m);
            store.SetSecondaryCurrency("USD");
            store.OpenShift(0, null);
            // The price 1000 matches the payment total passed to `PaymentWindow` below.
            var product = store.SaveProduct(0, "Consulting", "GLB", "Services", "hour", 1000, 0m, true, "service", null, null);
            var owner = new MainWindow(store) { WindowState = System.Windows.WindowState.Normal, Width = 950, Height = 650, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false };
            owner.Show();
            owner.UpdateLayout();
            try
            {
                check("Generic EUR/USD checkout calculates change and persists both currency tenders", () =>
                {
                    long invoice = 0;
                    // The confirm callback posts a one-line sale with the collected tenders and
                    // keeps the new document id in `invoice` for the checks after the dialog
                    // closes.
                    var payment = new PaymentWindow(owner, store, 1000, "الدفع", null, (payments, _) => invoice = store.PostDocument("sale",
                        [new CartLine(product, 1)], payments, null, 0, null), _ => true)
                    { WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false };
                    Exception? error = null;
                    // `ShowDialog` blocks, so the test steps are queued from `Loaded` at
                    // ApplicationIdle and run inside the dialog's own message loop. A failure is
                    // stored and the dialog closed, so `ShowDialog` returns and the exception is
                    // rethrown afterwards.
                    payment.Loaded += (_, _) => payment.Dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            payment.UpdateLayout();
                            Find<AmountBox>(payment, "ReceivedUSD").Text = "20";
                            // The expected figures follow from reading 1000 as 10.00 EUR and the
                            // rate as 0.8 EUR per USD: 20 USD is 16.00 EUR, giving 6.00 EUR
                            // change, or 6.00 / 0.8 = 7.50 USD. Entering USD must leave the EUR
                            // box empty.
                            if (Find<AmountBox>(payment, "ReceivedEUR").Text.Length != 0 || Find<Controls.TextBlock>(payment, "ChangeEUR").Text != "6.00 EUR" || Find<Controls.TextBlock>(payment, "ChangeUSD").Text != "7.50 USD") throw new Exception("Generic change incorrect");
                            Find<Controls.RadioButton>(payment, "ReturnEUR").IsChecked = true;
                            Render(payment, Path.Combine(folder, "global-payment-en.png"));
                            // Raising `Click` directly runs the button's handlers as a user click
                            // would, which fires the posting callback.
                            Find<Controls.Button>(payment, "ConfirmPayment").RaiseEvent(new System.Windows.RoutedEventArgs(Controls.Primitives.ButtonBase.ClickEvent));
                        }
                        catch (Exception ex) { error = ex; payment.Close(); }
                    }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    payment.ShowDialog();
                    if (error != null) throw error;
                    // An outstanding balance of zero shows the mixed-currency tenders fully
                    // settled the invoice.
                    if (invoice <= 0 || store.GetDocument(invoice).Outstanding != 0) throw new Exception("Invoice not settled");
                    var presentation = new InvoicePresentation(store, invoice, "USD");
                    // Showing the invoice in USD converts 10.00 EUR at 0.8 into 10.00 / 0.8 =
                    // 12.50.
                    if (presentation.Amount(1000) != "12.50") throw new Exception("Receipt conversion incorrect");
                    var html = System.IO.Path.Combine(folder, "global-invoice-en.html");
                    ReceiptWindow.SaveHtml(store, invoice, html, null, "EUR");
                    var text = File.ReadAllText(html);
                    // The exported HTML must declare English left-to-right and use the expected
                    // font stack.
                    if (!text.Contains("lang='en' dir='ltr'") || !text.Contains("Sales invoice") || !text.Contains("'Segoe UI'")) throw new Exception("English invoice or stylesheet invalid");
                    foreach (var label in new[] { "Employee", "Item details", "Unit prices before tax and discount", "Invoice information" })
                        if (!text.Contains(label)) throw new Exception("Receipt label missing: " + label);
                    if (L.T("التكلفة والربحية") != "Cost and profitability" || L.T("فاتورة A4") != "A4 invoice") throw new Exception("Receipt action labels untranslated");
                });

                check("English inventory accounting reports and settings retain readable headers", () =>
                {
                    // Each page is opened in turn and the main window captured, so every section
                    // is rendered at least once in English.
                    foreach (var (name, page) in new (string Name, Action Open)[] { ("pos", owner.Pos), ("products", owner.Products), ("purchases", owner.Purchases), ("accounting", owner.Accounting), ("reports", owner.Reports), ("settings", owner.Settings) })
                    { page(); Render(owner, Path.Combine(folder, "global-" + name + "-en.png")); }
                    owner.Accounting();
                    owner.UpdateLayout();
                    if (!Tree(owner).OfType<Controls.Button>().Any(b => b.Content as string == "Chart of accounts")) throw new Exception("Accounting action untranslated");
                });
            }
            finally { owner.FinishSmoke(); }

            // The default language is Arabic. Here an Arabic key must come back unchanged and the
            // flow must be right-to-left.
            check("Arabic remains the default RTL presentation after switching back", () =>
            {
                L.SetLanguage("ar", save: false);
                if (Ui.Text("حفظ").Text != "حفظ" || L.Flow != System.Windows.FlowDirection.RightToLeft) throw new Exception("Arabic fallback broken");
            });
        }
        finally
        {
            // This runs even after a failure, leaving the default Arabic language and the caller's
            // display currency in place.
            L.SetLanguage("ar", save: false);
            Ui.DisplayCurrency = savedCurrency;
        }
    }
}
