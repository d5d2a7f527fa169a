/*
 * Drives the desktop currency-rate UI end to end in hidden windows: it builds throwaway stores,
 * opens the main window with its settings and rate-editor dialogs, fills fields found by
 * automation id, and fails a check by throwing. Run first tests cross-rate arithmetic on a
 * EUR-based store, then runs Scenario for Arabic and English with USD, LBP and EUR as the base
 * currency. Dialogs are driven through Nested, which queues the test body on the dispatcher before
 * the click that opens the window, so the body can run while that click is still in progress. Pump
 * follows each UI change so bindings and layout settle before anything is read, and PNG
 * screenshots are written to the given folder.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bravivia.Core;

namespace Bravivia.Desktop;

internal static class CurrencyRateSmoke
{
    /// <summary>
    /// Yields root and then each descendant depth-first, parents before children, by recursing
    /// through VisualTreeHelper; only the visual tree is walked, not logical children.
    /// </summary>
    private static IEnumerable<DependencyObject> Tree(DependencyObject root)
    {
        yield return root;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var item in Tree(VisualTreeHelper.GetChild(root, i))) yield return item;
    }

    /// <summary>
    /// Single throws when no element of type T has the id, or when more than one has it, so a
    /// renamed or duplicated automation id fails the check instead of picking the wrong control.
    /// </summary>
    private static T Find<T>(DependencyObject root, string id) where T : DependencyObject =>
        Tree(root).OfType<T>().Single(item => AutomationProperties.GetAutomationId(item) == id);

    private static void Pump(Window window)
    {
        // An empty call at ApplicationIdle priority blocks until all queued work of higher
        // priority, such as layout, render and binding updates, has run, so the UI reflects the
        // last change before it is read.
        window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
    }

    private static void Click(Window window, string id)
    {
        // Raising ClickEvent directly fires the button's Click handlers without mouse input or
        // focus; the pump afterwards lets whatever the handlers queued finish.
        Find<Button>(window, id).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Pump(window);
    }

    private static void Inside(FrameworkElement element, Window window)
    {
        // RenderSize is mapped into window coordinates, so the bounds include every parent offset
        // and transform.
        var bounds = element.TransformToAncestor(window).TransformBounds(new Rect(element.RenderSize));
        // Fails if the element is hidden, smaller than 15 × 12, or extends more than one pixel
        // past the window's actual size; for a 640-wide window, a button whose right edge maps to
        // 641.5 throws.
        if (!element.IsVisible || element.ActualWidth < 15 || element.ActualHeight < 12 ||
            bounds.Left < -1 || bounds.Top < -1 || bounds.Right > window.ActualWidth + 1 ||
            bounds.Bottom > window.ActualHeight + 1)
            throw new Exception($"Control {AutomationProperties.GetAutomationId(element)} clipped: {bounds}, window {window.ActualWidth} x {window.ActualHeight}.");
    }

    private static void Offscreen(Window window)
    {
        // Moves the window far from any screen and keeps it out of the taskbar and from taking
        // focus, so it still lays out and renders without being seen; Normal state makes Left and
        // Top take effect.
        window.WindowState = WindowState.Normal;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = -20000;
        window.Top = -20000;
        window.ShowInTaskbar = false;
        window.ShowActivated = false;
    }

    private static MainWindow OpenOwner(Store store)
    {
        // The fixed 1024 × 720 size keeps the layout checks and POS screenshots repeatable.
        var owner = new MainWindow(store) { Width = 1024, Height = 720 };
        Offscreen(owner);
        owner.Show();
        owner.Pos();
        Pump(owner);
        return owner;
    }

    /// <summary>
    /// Queues the body at ApplicationIdle before calling open, so it runs only once the dispatcher
    /// goes idle after open's click has started the dialog.
    /// </summary>
    private static void Nested(Window owner, Action open, Action<Window> action)
    {
        Exception? error = null;
        var pending = owner.Dispatcher.BeginInvoke(new Action(() =>
        {
            // The newest window whose Owner is owner is taken as the dialog just opened; Edit
            // passes the settings window as owner so that the editor, not settings, is found.
            var window = Application.Current.Windows.OfType<Window>().LastOrDefault(window => window.Owner == owner);
            // On failure the dialog is closed so open can return, and the exception is kept to be
            // rethrown by the caller, outside the dispatcher callback.
            try
            {
                if (window == null) throw new Exception("Expected currency dialog did not open.");
                Offscreen(window);
                Pump(window);
                action(window);
            }
            catch (Exception exception) { error = exception; window?.Close(); }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        open();
        // If the callback still has not run when open returns, it is aborted so it cannot fire
        // later against some other window, and the missing dialog is reported.
        if (pending.Status != System.Windows.Threading.DispatcherOperationStatus.Completed)
        {
            pending.Abort();
            throw new Exception("Expected currency dialog did not open.");
        }
        // The body's own failure is rethrown only after open has returned, so the check receives
        // the assertion message.
        if (error != null) throw error;
    }

    /// <summary>
    /// Matches on Choice.Value and throws unless exactly one item carries it.
    /// </summary>
    private static void Select(ComboBox box, string value) =>
        box.SelectedItem = box.Items.OfType<Choice>().Single(item => item.Value == value);

    private static void Edit(Window settings, string currency, Action<Window> action)
    {
        // Selects the grid row whose first column equals the currency code before clicking edit,
        // so the editor opens for that currency; Single throws if the code is listed zero or
        // several times.
        var rates = Find<DataGrid>(settings, "CurrencyRates");
        rates.SelectedItem = rates.Items.OfType<System.Data.DataRowView>()
            .Single(row => Equals(row[0], currency));
        Nested(settings, () => Click(settings, "EditCurrencyRate"), action);
    }

    private static decimal Equation(TextBlock block, string from, string to)
    {
        // Parses a quote such as "1 USD = 89,500 LBP", with ≈ also accepted, and returns the
        // 89,500; the amount may contain only digits, commas and dots, so a readout in exponent
        // form or with its units the other way round does not match and throws.
        var match = System.Text.RegularExpressions.Regex.Match(
            block.Text, $@"1\s*{from}\s*[=≈]\s*(?<amount>[0-9,.]+)\s*{to}",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        // Text laid out right to left is treated as ambiguous as well, since the left-to-right
        // order of the units could not be relied on.
        if (!match.Success || block.FlowDirection != FlowDirection.LeftToRight)
            throw new Exception("Ambiguous exchange-rate equation: " + block.Text);
        return Money.Parse(match.Groups["amount"].Value);
    }

    private static void Render(Window window, string folder, string name)
    {
        Pump(window);
        // The bitmap is the window's actual size truncated to whole pixels at 96 DPI; File.Create
        // overwrites any earlier screenshot of the same name.
        var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight,
            96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(Path.Combine(folder, name + ".png"));
        encoder.Save(file);
    }

    private static void Near(decimal actual, decimal expected, string message)
    {
        // The 1e-9 tolerance absorbs rounding in displayed quotes: 1/89500 ≈ 0.0000111731844
        // passes only if about nine decimals are shown. It cannot tell 1e-18 from zero, so the
        // tiny-rate check compares exactly instead.
        if (Math.Abs(actual - expected) > 0.000000001m)
            throw new Exception(message + ": " + actual.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    internal static void Run(Action<string, Action> check, string folder)
    {
        // Scenarios switch the language and display currency globally, so both are saved here and
        // restored in finally.
        var language = L.Language;
        var display = Ui.DisplayCurrency;
        try
        {
            check("Third-base UI currency conversions use configured cross-rates instead of an unrelated legacy dollar rate", () =>
            {
                var store = Store.Create(Path.Combine(folder, "rate-cross-" + Guid.NewGuid().ToString("N") + ".db"),
                    "Cross currency test", "EUR", "admin", "RateSmoke123");
                using (store)
                {
                    store.Login("admin", "RateSmoke123", false);
                    // Against the EUR base, USD is 0.8 and LBP is 0.8/89500, so converting 1 USD
                    // gives 0.8 ÷ (0.8/89500) = 89500 LBP, and 1 KWD gives 2.4 ÷ 0.8 = 3 USD, the
                    // values asserted below.
                    store.SetCurrencyRate("USD", 0.8m);
                    store.SetCurrencyRate("LBP", 0.8m / 89500m);
                    store.SetCurrencyRate("KWD", 2.4m);
                    Ui.ConfigureCurrency(store);
                    Near(Ui.Exchange(1, "USD", "LBP"), 89500, "Configured USD/LBP cross-rate was overridden");
                    Near(Ui.Exchange(89500, "LBP", "USD"), 1, "Configured reciprocal conversion was overridden");
                    Near(Ui.Exchange(1, "KWD", "USD"), 3, "Third-currency conversion changed");
                }
            });
            // Six scenarios: each base currency once in Arabic and once in English.
            foreach (var scenarioLanguage in new[] { "ar", "en" })
                foreach (var basis in new[] { "USD", "LBP", "EUR" }) Scenario(check, folder, basis, scenarioLanguage);
        }
        finally { L.SetLanguage(language, false); Ui.DisplayCurrency = display; }
    }

    private static void Scenario(Action<string, Action> check, string folder, string basis, string language)
    {
        L.SetLanguage(language, false);
        // For basis USD the foreign side is LBP, the quote is 1 USD = 89500 LBP, and the 100 price
        // is expected as 89,500 LBP. For LBP the foreign side is USD and the same quote is entered
        // foreign to base. For EUR the quote is 1 EUR = 1.25 USD, and 800 is expected as 10.00 $.
        string foreign = basis == "USD" ? "LBP" : "USD";
        decimal desired = basis == "EUR" ? 1.25m : 89500m;
        string direction = basis == "LBP" ? "foreign_to_base" : "base_to_foreign";
        string from = basis == "LBP" ? foreign : basis;
        string to = basis == "LBP" ? basis : foreign;
        long price = basis == "LBP" ? 89500 : basis == "EUR" ? 800 : 100;
        string expectedSecondary = basis == "USD" ? "89,500 LBP" : basis == "LBP" ? "1.00 $" : "10.00 $";
        var store = Store.Create(Path.Combine(folder,
            $"rate-editor-{basis}-{language}-{Guid.NewGuid():N}.db"), "Rate editor " + basis, basis,
            "admin", "RateSmoke123");
        using (store)
        {
            store.Login("admin", "RateSmoke123", false);
            // Seeds starting rates that differ from what the checks enter: EUR gets fixed rates,
            // USD in Arabic sets LBP directly, and the rest go through SetDollarRate with 90000.
            // USD also gets EUR at 1.2, which the direction check later reads as 1 USD = 1/1.2
            // EUR.
            if (basis == "EUR") { store.SetCurrencyRate("USD", .9m); store.SetCurrencyRate("LBP", .00001m); store.SetCurrencyRate("KWD", 2.4m); }
            else if (basis == "USD" && language == "ar") store.SetCurrencyRate("LBP", 89500);
            else store.SetDollarRate(90000);
            if (basis == "USD") store.SetCurrencyRate("EUR", 1.2m);
            // The secondary currency, an open shift and one product in the cart let the POS
            // secondary amounts be checked after a rate change.
            store.SetSecondaryCurrency(foreign);
            store.OpenShift(0, null);
            long product = store.SaveProduct(0, "Currency sample", "RATE-ITEM", "Services", "piece", price, 0,
                true, "service", null);
            var owner = OpenOwner(store);
            owner.AddCart(product, true);
            Pump(owner);
            try
            {
                check(basis + " / " + language + " rate editor shows explicit units and nonzero reciprocals; invalid input and cancel preserve settings", () =>
                {
                    // A sorted snapshot of the rates plus the secondary currency, compared after
                    // cancel to show that nothing was persisted.
                    var before = store.CurrencyRates().OrderBy(pair => pair.Key).ToArray();
                    var oldBase = store.SecondaryCurrency;
                    Nested(owner, () => Click(owner, "DollarRate"), settings =>
                    {
                        // Settings is shrunk to 640 × 480 to check that the edit button stays
                        // inside the window at that size.
                        settings.Width = 640; settings.Height = 480; Pump(settings);
                        Inside(Find<Button>(settings, "EditCurrencyRate"), settings);
                        Edit(settings, foreign, editor =>
                        {
                            // The editor must follow the current language's flow direction and
                            // open in the exchange direction this basis expects.
                            if (editor.FlowDirection != L.Flow ||
                                ((Choice)Find<ComboBox>(editor, "CurrencyRateDirection").SelectedItem).Value != direction)
                                throw new Exception("Rate editor has the wrong language direction or exchange direction.");
                            var amount = Find<AmountBox>(editor, "CurrencyRateValue");
                            if (Money.Parse(amount.Text) <= 0) throw new Exception("Stored small rate was formatted as zero.");
                            amount.Text = desired.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            Pump(editor);
                            // The primary quote must read from → to with the entered amount; the
                            // reciprocal reads to → from and must equal 1/desired rather than
                            // zero.
                            Near(Equation(Find<TextBlock>(editor, "CurrencyRateQuote"), from, to), desired,
                                "Primary rate quote uses reversed units");
                            var reversedUnits = Equation(Find<TextBlock>(editor, "CurrencyRateReciprocal"), to, from);
                            if (reversedUnits <= 0) throw new Exception("Reciprocal rate displayed as zero.");
                            Near(reversedUnits, 1m / desired, "Reciprocal quote is incorrect");
                            // SizeToContent is set to Manual so the fixed 640 × 480 size holds
                            // while the buttons are checked and the screenshot is taken.
                            editor.Width = 640; editor.Height = 480; editor.SizeToContent = SizeToContent.Manual; Pump(editor);
                            Inside(Find<Button>(editor, "SaveCurrencyRate"), editor);
                            Inside(Find<Button>(editor, "CancelCurrencyRate"), editor);
                            Render(editor, folder, $"currency-editor-{basis}-{language}-640");
                            // Zero, negative and empty amounts must each leave Save disabled.
                            foreach (var invalid in new[] { "0", "-1", "" })
                            {
                                amount.Text = invalid; Pump(editor);
                                if (Find<Button>(editor, "SaveCurrencyRate").IsEnabled)
                                    throw new Exception("Invalid exchange amount can be saved: " + invalid);
                            }
                            // Cancelling after the invalid entries; the snapshot comparison below
                            // shows that neither the typed rate nor the invalid ones were kept.
                            Click(editor, "CancelCurrencyRate");
                        });
                        settings.Close();
                    });
                    if (!before.SequenceEqual(store.CurrencyRates().OrderBy(pair => pair.Key)) || oldBase != store.SecondaryCurrency)
                        throw new Exception("Cancelled exchange edit changed company settings.");
                });
                // Unlike the first check this one saves, and the two later USD/English checks rely
                // on LBP then holding 89500.
                check(basis + " / " + language + " saving a natural exchange quote refreshes POS cards and the existing cart immediately", () =>
                {
                    Nested(owner, () => Click(owner, "DollarRate"), settings =>
                    {
                        Edit(settings, foreign, editor =>
                        {
                            Find<AmountBox>(editor, "CurrencyRateValue").Text =
                                desired.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            // Choosing the foreign currency as secondary keeps the POS secondary
                            // amount in the currency that expectedSecondary is written in.
                            Select(Find<ComboBox>(editor, "CurrencyRateSecondary"), foreign);
                            Pump(editor);
                            if (!Find<Button>(editor, "SaveCurrencyRate").IsEnabled)
                                throw new Exception("Valid natural exchange quote cannot be saved.");
                            Click(editor, "SaveCurrencyRate");
                        });
                        Pump(settings);
                        var row = Find<DataGrid>(settings, "CurrencyRates").Items.OfType<System.Data.DataRowView>()
                            .Single(item => Equals(item[0], foreign));
                        var text = string.Join(" ", row.Row.ItemArray.Select(item => Convert.ToString(item,
                            System.Globalization.CultureInfo.InvariantCulture)));
                        // The saved row must name both units and show the amount with grouping and
                        // no trailing zeros, e.g. 89500 as "89,500" and 1.25 as "1.25".
                        if (!text.Contains(from, StringComparison.Ordinal) || !text.Contains(to, StringComparison.Ordinal) ||
                            !text.Contains(desired.ToString("#,##0.############################",
                                System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal))
                            throw new Exception("Rate list does not show the saved natural quote: " + text);
                        Render(settings, folder, "currency-list-" + basis + "-" + language);
                        settings.Close();
                    });
                    Pump(owner);
                    // The expectation inverts base_to_foreign quotes: EUR must store 1/1.25 = 0.8,
                    // USD must store 1/89500, and LBP stores 89500 as entered.
                    Near(store.CurrencyRate(foreign), direction == "base_to_foreign" ? 1m / desired : desired,
                        "Stored rate normalization is incorrect");
                    // For USD and LBP bases the dollar rate must come out as the entered 89500.
                    if (basis is "USD" or "LBP") Near(store.DollarRate, 89500, "Exact USD/LBP rate was lost");
                    // Both the product card and the cart's secondary total must show the new
                    // converted text without anything being reopened.
                    if (!Tree(Find<Button>(owner, "Product_" + product)).OfType<TextBlock>()
                            .Any(text => text.Text == expectedSecondary) ||
                        Find<TextBlock>(owner, "CartSecondaryAmount").Text != expectedSecondary)
                        throw new Exception("POS retained a stale or zero secondary amount after saving.");
                    // A rate edit must leave the product price and the single cart line, quantity
                    // 1, untouched.
                    if (store.Product(product).Price != price ||
                        Find<DataGrid>(owner, "Cart").Items.Count != 1 ||
                        ((CartRow)Find<DataGrid>(owner, "Cart").Items[0]).Quantity != 1)
                        throw new Exception("Rate edit changed the product price or cart contents.");
                    Render(owner, folder, "currency-pos-" + basis + "-" + language);
                });
                // Runs once, after the save above has stored LBP as 1/89500 so the editor opens at
                // 89500, while EUR still holds the seeded 1.2.
                if (basis == "USD" && language == "en")
                    check("Rate direction reverses the entered amount and currency selection reloads its own stored quote", () =>
                    {
                        var before = store.CurrencyRates().OrderBy(pair => pair.Key).ToArray();
                        Nested(owner, () => Click(owner, "DollarRate"), settings =>
                        {
                            Edit(settings, "LBP", editor =>
                            {
                                var amount = Find<AmountBox>(editor, "CurrencyRateValue");
                                var direction = Find<ComboBox>(editor, "CurrencyRateDirection");
                                // Switching direction must turn 89500 into its reciprocal and back
                                // again, with no drift beyond the tolerance.
                                Select(direction, "foreign_to_base"); Pump(editor);
                                Near(Money.Parse(amount.Text), 1m / 89500m,
                                    "Changing direction did not reciprocate the input");
                                Select(direction, "base_to_foreign"); Pump(editor);
                                Near(Money.Parse(amount.Text), 89500, "Changing direction twice changed the quote");
                                // Switching currency must load EUR's own quote, 1 USD = 1/1.2 ≈
                                // 0.8333 EUR, and update the quote units; switching back must
                                // reload 89500.
                                Select(Find<ComboBox>(editor, "CurrencyRateCurrency"), "EUR"); Pump(editor);
                                Near(Money.Parse(amount.Text), 1m / 1.2m, "New currency inherited the previous currency's amount");
                                Near(Equation(Find<TextBlock>(editor, "CurrencyRateQuote"),
                                    "USD", "EUR"), 1m / 1.2m, "Currency selection left old units in the quote");
                                Select(Find<ComboBox>(editor, "CurrencyRateCurrency"), "LBP"); Pump(editor);
                                Near(Money.Parse(amount.Text), 89500, "Returning to LBP did not reload its saved amount");
                                Click(editor, "CancelCurrencyRate");
                            });
                            settings.Close();
                        });
                        if (!before.SequenceEqual(store.CurrencyRates().OrderBy(pair => pair.Key)))
                            throw new Exception("Changing quote orientation changed persisted rates without saving.");
                    });
                // Placed last because it overwrites EUR with 1e-18.
                if (basis == "USD" && language == "en")
                    check("Tiny nonzero stored rates remain editable in both directions without rounding or invalid amount limits", () =>
                    {
                        store.SetCurrencyRate("EUR", .000000000000000001m);
                        // The rate is written straight to the store, so the owner's currency
                        // options are refreshed before settings is opened.
                        owner.UpdateCurrencyOptions();
                        Pump(owner);
                        Nested(owner, () => Click(owner, "DollarRate"), settings =>
                        {
                            Edit(settings, "EUR", editor =>
                            {
                                var amount = Find<AmountBox>(editor, "CurrencyRateValue");
                                var directionBox = Find<ComboBox>(editor, "CurrencyRateDirection");
                                // 1 EUR = 1e-18 USD appears base to foreign as 1 USD = 1e18 EUR;
                                // decimal holds both exactly, so these checks use != rather than
                                // Near, whose tolerance would accept zero.
                                if (Money.Parse(amount.Text) != 1000000000000000000m ||
                                    !Find<Button>(editor, "SaveCurrencyRate").IsEnabled)
                                    throw new Exception("A valid reciprocal input above one billion was rejected.");
                                if (Equation(Find<TextBlock>(editor, "CurrencyRateReciprocal"),
                                    "EUR", "USD") != .000000000000000001m)
                                    throw new Exception("Tiny stored rate was rounded to zero in its reciprocal readout.");
                                // In foreign_to_base the same rate reads as 1e-18 and must stay
                                // valid under the new units.
                                Select(directionBox, "foreign_to_base"); Pump(editor);
                                if (Money.Parse(amount.Text) != .000000000000000001m ||
                                    !Find<Button>(editor, "SaveCurrencyRate").IsEnabled)
                                    throw new Exception("Changing direction incorrectly validates the old amount against the new units.");
                                if (Equation(Find<TextBlock>(editor, "CurrencyRateQuote"), "EUR", "USD") !=
                                    .000000000000000001m)
                                    throw new Exception("Tiny input was rounded to zero in its primary readout.");
                                Click(editor, "SaveCurrencyRate");
                            });
                            settings.Close();
                        });
                        // Saving the unchanged value must write back exactly 1e-18.
                        if (store.CurrencyRate("EUR") != .000000000000000001m)
                            throw new Exception("Saving an unchanged tiny rate lost decimal precision.");
                    });
            }
            finally { owner.FinishSmoke(); }
        }
    }
}
