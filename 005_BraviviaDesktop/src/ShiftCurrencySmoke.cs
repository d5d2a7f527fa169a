/*
 * Drives the shift-cash screens of a live MainWindow against throwaway SQLite stores and fails
 * with an exception whenever a stored or displayed drawer amount differs from the exact figure
 * typed. Run switches language, then calls each scenario method; each scenario creates its own
 * store file, opens a window off-screen, and hands one or more checks to the caller's check
 * delegate. Dialogs are driven through Nested, which queues the test action on the dispatcher
 * before the modal form opens, so the action runs inside the form's own message loop and must
 * close the form. Pump, Click, Find and Tree are the shared helpers every step relies on.
 */
using System.Collections;
using System.Globalization;
using Microsoft.Data.Sqlite;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Bravivia.Core;

namespace Bravivia.Desktop;

// A dedicated runtime check for the high-risk shift-cash action rather than
// adding another drift-prone slice to the already oversized product smoke.
internal static class ShiftCurrencySmoke
{
    /// <summary>
    /// Walks the visual tree depth-first, yielding each element before its children; anything WPF
    /// has not yet realized, such as virtualized grid rows or headers, is not visited.
    /// </summary>
    private static IEnumerable<DependencyObject> Tree(DependencyObject root)
    {
        yield return root;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in Tree(VisualTreeHelper.GetChild(root, i))) yield return child;
    }

    /// <summary>
    /// Single throws when no element or more than one element of type T carries the automation id,
    /// so a duplicated or missing id fails the check at once.
    /// </summary>
    private static T Find<T>(DependencyObject root, string id) where T : DependencyObject =>
        Tree(root).OfType<T>().Single(item =>
            AutomationProperties.GetAutomationId(item) == id);

    /// <summary>
    /// Invoking an empty action at ApplicationIdle blocks until the dispatcher has worked through
    /// all higher-priority queued work, such as layout, binding and render, so the UI state read
    /// afterwards is settled.
    /// </summary>
    private static void Pump(Window window)
    {
        window.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
    }

    /// <summary>
    /// Raises the button's Click routed event directly instead of simulating mouse input, then
    /// pumps so handlers and any resulting layout have run before the caller continues.
    /// </summary>
    private static void Click(Window window, string id)
    {
        var button = Find<Button>(window, id);
        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Pump(window);
    }

    /// <summary>
    /// Places the window far outside any screen with manual positioning so it can be shown and
    /// rendered without appearing on the desktop or in the taskbar.
    /// </summary>
    private static void Offscreen(Window window)
    {
        // Do not activate a temporary test window: activation can surface real
        // desktop business data behind it in the capture.
        window.WindowState = WindowState.Normal;
        // Left and Top are only honoured with manual startup location; otherwise WPF would
        // reposition the window when it is shown.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = -20_000;
        window.Top = -20_000;
        window.ShowInTaskbar = false;
        window.ShowActivated = false;
    }

    private static MainWindow Open(Store store)
    {
        // Fixed size gives every scenario the same starting layout; the shift screen is shown and
        // pumped before the window is returned so its grid already holds the store's shifts.
        var window = new MainWindow(store) { Width = 1_000, Height = 720 };
        Offscreen(window);
        window.Show();
        window.Cash();
        Pump(window);
        return window;
    }

    /// <summary>
    /// Convenience form that opens the dialog by clicking the owner's button with the given
    /// automation id.
    /// </summary>
    private static void Nested(Window owner, string actionId, Action<Window> action) =>
        Nested(
            owner,
            () => Click(owner, actionId),
            action);

    /// <summary>
    /// The callback is queued before open() runs because open() usually shows a modal form and does
    /// not return until that form closes; the callback then executes inside the modal loop, takes
    /// the last window owned by owner as the dialog, and runs the action, which must save or close
    /// it.
    /// </summary>
    private static void Nested(Window owner, Action open, Action<Window> action)
    {
        // Captured here rather than thrown inside the callback, so the failure surfaces only after
        // the modal loop has unwound.
        Exception? error = null;
        var pending = owner.Dispatcher.BeginInvoke(() =>
        {
            var dialog = Application.Current.Windows.OfType<Window>()
                .LastOrDefault(window => ReferenceEquals(window.Owner, owner));
            try
            {
                // No owned window means open() never showed a form; throwing here routes into the
                // catch, which records the error.
                if (dialog is null) throw new Exception("Shift form did not open.");
                Offscreen(dialog);
                Pump(dialog);
                action(dialog);
            }
            catch (Exception exception)
            {
                error = exception;
                // Closing on failure lets the modal call in open() return, so the test does not
                // hang with the dialog still open.
                dialog?.Close();
            }
        }, DispatcherPriority.ApplicationIdle);
        open();
        // If open() returned without the callback having run, no modal loop was entered; the
        // queued callback is aborted so it cannot fire later against some other window.
        if (pending.Status != DispatcherOperationStatus.Completed)
        {
            pending.Abort();
            throw new Exception("Shift form did not open.");
        }
        // Rethrows the exception recorded inside the dialog so the check that called Nested fails
        // with the real reason.
        if (error is not null) throw error;
    }

    /// <summary>
    /// Maps the element's bounds into window coordinates and requires it to be visible, at least 15
    /// by 12 pixels, and inside the window with one pixel of tolerance on each edge.
    /// </summary>
    private static void Inside(FrameworkElement element, Window window)
    {
        var point = element.TransformToAncestor(window).TransformBounds(
            new Rect(element.RenderSize));
        if (!element.IsVisible || element.ActualWidth < 15 || element.ActualHeight < 12 ||
            point.Left < -1 || point.Top < -1 ||
            point.Right > window.ActualWidth + 1 ||
            point.Bottom > window.ActualHeight + 1)
            throw new Exception(
                $"Shift control {AutomationProperties.GetAutomationId(element)} is clipped: " +
                $"{point}; window {window.ActualWidth}×{window.ActualHeight}.");
    }

    /// <summary>
    /// Captures the window's current pixels at 96 DPI into a PNG named after the scenario,
    /// replacing any earlier file of that name in the output folder.
    /// </summary>
    private static void Render(Window window, string folder, string name)
    {
        Pump(window);
        // Width and height are truncated to whole pixels, so a fractional actual size loses its
        // last partial pixel.
        var image = new RenderTargetBitmap(
            (int)window.ActualWidth, (int)window.ActualHeight,
            96, 96, PixelFormats.Pbgra32);
        image.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = File.Create(Path.Combine(folder, name + ".png"));
        encoder.Save(stream);
    }

    /// <summary>
    /// Locates the grid row for a shift id by converting the الرقم cell to a long, so the
    /// comparison works whatever integer type the table stores; Single fails if the shift is absent
    /// or listed twice.
    /// </summary>
    private static DataRowView Row(Window window, long id) =>
        Find<DataGrid>(window, "ShiftGrid").Items.OfType<DataRowView>()
            .Single(row => Convert.ToInt64(row["الرقم"],
                CultureInfo.InvariantCulture) == id);

    /// <summary>
    /// Decimal equality ignores scale, so 50000 and 50000.00 match while 12.34 against 12.345
    /// fails; invariant formatting keeps the failure message culture-neutral.
    /// </summary>
    private static void Equal(decimal actual, decimal expected, string reason)
    {
        if (actual != expected)
            throw new Exception(reason + ": " +
                actual.ToString(CultureInfo.InvariantCulture) + " instead of " +
                expected.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Reads the per-currency balance the store reports for the shift; Single fails when that
    /// currency has no row or more than one.
    /// </summary>
    private static ShiftCashBalance Balance(Store store, long id, string currency) =>
        store.ShiftCashBalances(id).Single(row => row.Currency == currency);

    /// <summary>
    /// Turns a null amount into a failure, so the precision checks below always compare a real
    /// value.
    /// </summary>
    private static decimal Known(decimal? amount, string description)
    {
        if (amount is not { } value)
            throw new Exception(description + " is unexpectedly unknown.");
        return value;
    }

    /// <summary>
    /// Reads the text currently in the amount box, not any bound source value, so the check sees
    /// exactly what the form shows.
    /// </summary>
    private static decimal Amount(Window window, string id) =>
        Money.Parse(Find<AmountBox>(window, id).Text);

    /// <summary>
    /// Forces the dialog into a 620 by 440 box with manual sizing, then requires the save button to
    /// remain fully inside and the dialog's single SmoothScrollViewer to need no more than one
    /// pixel of horizontal scrolling.
    /// </summary>
    private static void Compact(Window dialog)
    {
        // Shrink the already sized dialog explicitly.
        dialog.SizeToContent = SizeToContent.Manual;
        dialog.Width = 620;
        dialog.Height = 440;
        dialog.MaxHeight = 440;
        Pump(dialog);
        Inside(Find<Button>(dialog, "FormSave"), dialog);
        if (Tree(dialog).OfType<SmoothScrollViewer>().Single().ScrollableWidth > 1)
            throw new Exception("Shift form requires horizontal scrolling.");
    }

    private static void Displayed(
        DataRowView row, string column, string currency, decimal amount)
    {
        // Builds the expected cell text by formatting the amount with the format string returned
        // for that currency, so the cell must match character for character, including separators
        // and decimals.
        var expected = amount.ToString(Ui.NumberFormat(currency), CultureInfo.InvariantCulture);
        var actual = Convert.ToString(row[column], CultureInfo.InvariantCulture) ?? "";
        // Also requires the column caption to contain the currency code, so a correct figure under
        // a header naming another currency still fails.
        if (actual != expected ||
            !row.DataView.Table!.Columns[column]!.Caption.Contains(
                currency, StringComparison.Ordinal))
            throw new Exception($"{column} must show {expected} with {currency} in its header; got {actual}.");
    }

    /// <summary>
    /// Requires both date columns to allow at least 145 pixels, then checks that the money column
    /// header really shows the currency code without vertical clipping.
    /// </summary>
    private static void ReadableHistory(Window owner, DataGrid grid, string currency)
    {
        foreach (var name in new[] { "الفتح", "الإغلاق" })
            if (grid.Columns.Single(item => item.SortMemberPath == name).MinWidth < 145)
                throw new Exception("Cleaned shift dates still have a column too narrow to read: " + name);
        var money = grid.Columns.Single(item => item.SortMemberPath == "الافتتاحي");
        // The header is only realized once its column is scrolled into view, so the grid is
        // scrolled to the money column and pumped before the header is searched for.
        grid.ScrollIntoView(grid.Items[0]!, money);
        Pump(owner);
        var header = Tree(grid).OfType<DataGridColumnHeader>()
            .Single(item => ReferenceEquals(item.Column, money));
        var text = Tree(header).OfType<TextBlock>().Single(item => item.Text == currency);
        var point = text.TransformToAncestor(header).TransformBounds(
            new Rect(text.RenderSize));
        if (point.Bottom > header.ActualHeight || text.ActualHeight < 10)
            throw new Exception("The cash currency header is clipped.");
        // Scrolls back to the first visible column so later screenshots start from the grid's left
        // edge.
        grid.ScrollIntoView(grid.Items[0]!, grid.Columns.First(item => item.Visibility == Visibility.Visible));
        Pump(owner);
    }

    internal static void Run(Action<string, Action> check, string folder)
    {
        // The current values are read before the loop so the finally block can put them back even
        // when a check throws.
        var originalLanguage = L.Language;
        var originalBasis = Ui.DisplayCurrency;
        try
        {
            // Each language runs the exact round trip once per store base currency, then the
            // mixed, movement, legacy and three-decimal scenarios, giving six store files per
            // language.
            foreach (var language in new[] { "ar", "en" })
            {
                L.SetLanguage(language, persist: false);
                foreach (var basis in new[] { "USD", "LBP" })
                    ExactRoundTrip(check, folder, language, basis);
                MixedDrawer(check, folder, language);
                OriginalCashMovement(check, folder, language);
                LegacyAndDates(check, folder, language);
                ThirdCurrency(check, folder, language);
            }
        }
        finally
        {
            L.SetLanguage(originalLanguage, persist: false);
            Ui.DisplayCurrency = originalBasis;
        }
    }

    /// <summary>
    /// Opens and closes a shift of 50,000 LBP through the real forms, checks cancelling each form
    /// has no effect, and confirms the saved history shows exact counts and zero variance before
    /// and after a rate change.
    /// </summary>
    private static void ExactRoundTrip(
        Action<string, Action> check,
        string folder,
        string language,
        string basis)
    {
        // A fresh GUID in the file name gives every run its own database, so no shift carries over
        // from another scenario or earlier run.
        using var store = Store.Create(Path.Combine(folder,
            $"shift-exact-{language}-{basis}-{Guid.NewGuid():N}.db"),
            "Shift precision test", basis, "admin", "ShiftSmoke123");
        store.Login("admin", "ShiftSmoke123", false);
        store.SetDollarRate(89_500m);
        var owner = Open(store);
        try
        {
            // Switching the display currency to LBP makes the history columns and their headers
            // read in LBP, which the Displayed checks below rely on.
            Find<ComboBox>(owner, "DisplayCurrency").SelectedItem = "LBP";
            Pump(owner);
            check.Invoke(
                $"{language} / {basis} opening and closing 50,000 LBP through the real forms preserves exact cash, zero variance and readable compact history",
                () =>
            {
                // First pass types a count and then closes without saving; the store must still
                // report no current shift.
                Nested(owner, "OpenShift", dialog =>
                {
                    Find<AmountBox>(dialog, "Field_opening_LBP").Text = "50000";
                    dialog.Close();
                });
                if (store.CurrentShift is not null)
                    throw new Exception("Cancelling the opening form created a shift.");
                Nested(owner, "OpenShift", dialog =>
                {
                    Find<AmountBox>(dialog, "Field_opening_LBP").Text = "50000";
                    // Only the LBP count was typed, so a non-zero USD field would mean the form
                    // invented a dollar count.
                    Equal(Amount(dialog, "Field_opening_USD"), 0m,
                        "An unrelated dollar count was prefilled");
                    Compact(dialog);
                    Render(dialog, folder, $"shift-opening-{basis}-{language}-640");
                    Click(dialog, "FormSave");
                });
                if (store.CurrentShift is not { } id)
                    throw new Exception("The opening form did not create a shift.");
                // The opening count must appear as 50,000 LBP in the grid right after the form is
                // saved.
                Displayed(Row(owner, id), "الافتتاحي", "LBP", 50_000m);
                Nested(owner, "CloseShift", dialog =>
                {
                    // Closing defaults must equal the native count opened with: 50,000 LBP and
                    // zero USD, not a value converted through the dollar rate.
                    Equal(Amount(dialog, "Field_actual_LBP"), 50_000m,
                        "Closing default revalued the original LBP count");
                    Equal(Amount(dialog, "Field_actual_USD"), 0m,
                        "Closing invented dollar notes");
                    dialog.Close();
                });
                // Cancelling the close form must leave the same shift open.
                if (store.CurrentShift != id)
                    throw new Exception("Cancelling the closing form closed the shift.");
                Nested(owner, "CloseShift", dialog =>
                {
                    Find<AmountBox>(dialog, "Field_actual_LBP").Text = "50000";
                    Compact(dialog);
                    Render(dialog, folder, $"shift-closing-{basis}-{language}-640");
                    Click(dialog, "FormSave");
                });
                if (store.CurrentShift is not null)
                    throw new Exception("The closing form did not finish the shift.");
                // Opening, expected, counted and difference are all compared exactly; with no
                // movements, 50,000 opened and 50,000 counted must give a difference of 0.
                var lbp = Balance(store, id, "LBP");
                Equal(Known(lbp.Opening, "Opening cash"), 50_000m,
                    "Saved opening count lost precision");
                Equal(Known(lbp.Expected, "Expected cash"), 50_000m,
                    "Saved expected cash lost precision");
                Equal(Known(lbp.Actual, "Counted cash"), 50_000m,
                    "Saved closing count lost precision");
                Equal(Known(lbp.Difference, "Cash variance"), 0m,
                    "Equal original cash counts produced a variance");
                var row = Row(owner, id);
                Displayed(row, "الافتتاحي", "LBP", 50_000m);
                Displayed(row, "المتوقع", "LBP", 50_000m);
                Displayed(row, "الفعلي", "LBP", 50_000m);
                Displayed(row, "الفرق", "LBP", 0m);
                // Each date cell must match the pattern of four-digit year, month, day, hours and
                // minutes separated by a space, rejecting anything else such as a longer
                // timestamp.
                foreach (var name in new[] { "الفتح", "الإغلاق" })
                    if (!Regex.IsMatch(
                            Convert.ToString(row[name], CultureInfo.InvariantCulture) ?? "",
                            @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}$"))
                        throw new Exception("Shift history still exposes raw ISO timestamps: " +
                            row[name]);
                // The four money cells are captured as strings so that after the rate moves from
                // 89,500 to 100,000 and the screen reloads, any change in the closed LBP-only
                // history is detected.
                var before = new[] { "الافتتاحي", "المتوقع", "الفعلي", "الفرق" }
                    .Select(name => Convert.ToString(row[name], CultureInfo.InvariantCulture))
                    .ToArray();
                store.SetDollarRate(100_000m);
                Ui.ConfigureCurrency(store);
                owner.Cash();
                Pump(owner);
                var after = Row(owner, id);
                if (!before.SequenceEqual(new[] { "الافتتاحي", "المتوقع", "الفعلي", "الفرق" }
                        .Select(name => Convert.ToString(after[name], CultureInfo.InvariantCulture))))
                    throw new Exception("Changing today's rate rewrote closed native cash history.");
                // Shrinks the main window to 640 by 480 and checks the open button still fits and
                // the history grid keeps at least 100 pixels of height.
                owner.Width = 640;
                owner.Height = 480;
                Pump(owner);
                Inside(Find<Button>(owner, "OpenShift"), owner);
                var grid = Find<DataGrid>(owner, "ShiftGrid");
                if (grid.ActualHeight < 100)
                    throw new Exception("Cash tools and summaries leave no useful compact history area.");
                ReadableHistory(owner, grid, "LBP");
                Render(owner, folder, $"shift-history-{basis}-{language}-640");
            });
        }
        finally
        {
            // Runs even when a check throws; the store is disposed afterwards, when the using
            // declaration's scope ends.
            owner.FinishSmoke();
        }
    }

    /// <summary>
    /// Opens a 50,000 LBP shift, records a 1,000 LBP incoming cash movement through the toolbar
    /// form, and checks that expected cash becomes exactly 51,000 and that closing with that count
    /// leaves no difference.
    /// </summary>
    private static void OriginalCashMovement(
        Action<string, Action> check,
        string folder,
        string language)
    {
        using var store = Store.Create(Path.Combine(folder,
            $"shift-movement-{language}-{Guid.NewGuid():N}.db"),
            "Native LBP cash movement", "USD", "admin", "ShiftSmoke123");
        store.Login("admin", "ShiftSmoke123", false);
        store.SetDollarRate(89_500m);
        var owner = Open(store);
        try
        {
            Find<ComboBox>(owner, "DisplayCurrency").SelectedItem = "LBP";
            Pump(owner);
            check.Invoke(
                $"{language} the Cash movement form adds the exact 1,000 LBP received to a 50,000 LBP drawer without converting it back from one cent",
                () =>
            {
                Nested(owner, "OpenShift", dialog =>
                {
                    Find<AmountBox>(dialog, "Field_opening_LBP").Text = "50000";
                    Click(dialog, "FormSave");
                });
                if (store.CurrentShift is not { } id)
                    throw new Exception("Cash movement shift did not open.");
                // This form is reached through the toolbar menu entry named حركة صندوق rather than
                // a button id, so Nested gets an explicit open action.
                Nested(owner, () => ToolbarMenuSmoke.Invoke(owner, "حركة صندوق"), dialog =>
                {
                    Find<AmountBox>(dialog, "Field_amount").Text = "1000";
                    var direction = Find<ComboBox>(dialog, "Field_direction");
                    // Choices are picked by their underlying value, in and 3000, so the selection
                    // does not depend on the display language.
                    direction.SelectedItem = direction.Items.OfType<Choice>()
                        .Single(item => item.Value == "in");
                    var account = Find<ComboBox>(dialog, "Field_account");
                    account.SelectedItem = account.Items.OfType<Choice>()
                        .Single(item => item.Value == "3000");
                    Find<TextBox>(dialog, "Field_reason").Text = "Original LBP cash deposit";
                    Click(dialog, "FormSave");
                });
                // 50,000 opened plus the 1,000 deposited must give Movements of 1,000 and Expected
                // of 51,000, with no conversion of the deposit through the dollar rate.
                var movement = Balance(store, id, "LBP");
                Equal(movement.Movements, 1_000m, "Cash form lost original movement amount");
                Equal(Known(movement.Expected, "Expected LBP after deposit"), 51_000m,
                    "Expected cash lost deposit precision");
                Displayed(Row(owner, id), "المتوقع", "LBP", 51_000m);
                Nested(owner, "CloseShift", dialog =>
                {
                    // The close form must default to the 51,000 LBP expected; saving it unchanged
                    // must then give a zero difference.
                    Equal(Amount(dialog, "Field_actual_LBP"), 51_000m,
                        "Close form lost native deposit");
                    Click(dialog, "FormSave");
                });
                Equal(Known(Balance(store, id, "LBP").Difference, "Deposit variance"), 0m,
                    "Exact counted deposit produced a difference");
                Displayed(Row(owner, id), "الفرق", "LBP", 0m);
            });
        }
        finally
        {
            owner.FinishSmoke();
        }
    }

    /// <summary>
    /// Builds a drawer holding two physical currencies from one cash sale with LBP change plus a
    /// card sale, then checks that expected and counted cash stay per currency, leave out the card,
    /// and are unaffected by a later rate change.
    /// </summary>
    private static void MixedDrawer(
        Action<string, Action> check,
        string folder,
        string language)
    {
        using var store = Store.Create(Path.Combine(folder,
            $"shift-mixed-{language}-{Guid.NewGuid():N}.db"),
            "Mixed shift cash", "USD", "admin", "ShiftSmoke123");
        store.Login("admin", "ShiftSmoke123", false);
        store.SetDollarRate(89_500m);
        // Two service products priced 50 and 200 are created; the card sale later pays 2 USD for
        // the 200-priced item, so one price unit is a hundredth of a dollar.
        var service = store.SaveProduct(0, "Cash service", "SHIFT-CASH", "Services",
            "piece", 50, 0, true, "service");
        var cardService = store.SaveProduct(0, "Card service", "SHIFT-CARD", "Services",
            "piece", 200, 0, true, "service");
        var owner = Open(store);
        try
        {
            Find<ComboBox>(owner, "DisplayCurrency").SelectedItem = "LBP";
            Pump(owner);
            check.Invoke(
                $"{language} mixed cash receipts and change stay in their real drawer currencies, exclude cards, and survive a live exchange-rate change",
                () =>
            {
                Nested(owner, "OpenShift", dialog =>
                {
                    Find<AmountBox>(dialog, "Field_opening_LBP").Text = "50000";
                    Click(dialog, "FormSave");
                });
                if (store.CurrentShift is not { } id)
                    throw new Exception("No mixed-cash shift was created.");
                // The payment callback stores the posted document id here; it remains 0 if the
                // payment form never confirms.
                long sale = 0;
                var payment = new PaymentWindow(owner, store, 50, "الدفع", null,
                    (payments, _) =>
                    {
                        sale = store.PostDocument("sale", new[]
                        {
                            new CartLine(service, 1)
                        }, payments);
                    }, _ => true);
                Nested(owner, () => payment.ShowDialog(), dialog =>
                {
                    // Paying 1 USD for a 50-unit sale at 89,500 leaves half a dollar as change,
                    // which is 0.5 × 89,500 = 44,750 LBP returned in LBP; the preview text must
                    // show that figure before confirming.
                    Find<AmountBox>(dialog, "ReceivedUSD").Text = "1";
                    Find<RadioButton>(dialog, "ReturnLBP").IsChecked = true;
                    if (!Find<TextBlock>(dialog, "PaymentChangePreview").Text
                            .Contains("44,750 LBP", StringComparison.Ordinal))
                        throw new Exception("The mixed payment fixture did not return the intended LBP cash change.");
                    Click(dialog, "ConfirmPayment");
                });
                if (sale == 0) throw new Exception("The cash sale was not saved.");
                // Posted directly through the store as a card payment, so it must not add to any
                // physical cash count.
                store.PostDocument("sale", new[] { new CartLine(cardService, 1) },
                    new[] { new Payment("card", 2, "USD", 1, false) });
                // The rate moves to 100,000 after the sales; native drawer amounts must not change
                // with it.
                store.SetDollarRate(100_000m);
                Ui.ConfigureCurrency(store);
                owner.Cash();
                Pump(owner);
                // The drawer now holds 50,000 − 44,750 = 5,250 LBP and the 1 USD received; the
                // summary must list both separately instead of merging them.
                var summary = Find<TextBlock>(owner, "ShiftExpectedSummary").Text;
                if (!summary.Contains("5,250 LBP", StringComparison.Ordinal) ||
                    !summary.Contains("1.00 USD", StringComparison.Ordinal))
                    throw new Exception("Expected summary conflates physical cash currencies: " +
                        summary);
                // 94,750 is the 5,250 LBP plus 1 USD taken at 89,500.
                Displayed(Row(owner, id), "المتوقع", "LBP", 94_750m);
                Nested(owner, "CloseShift", dialog =>
                {
                    // The close form must default to the physical notes per currency, 5,250 LBP
                    // and 1 USD, with the 2 USD card payment absent.
                    Equal(Amount(dialog, "Field_actual_LBP"), 5_250m,
                        "Close form revalued physical LBP notes");
                    Equal(Amount(dialog, "Field_actual_USD"), 1m,
                        "Close form counted card receipts as cash or revalued USD notes");
                    Compact(dialog);
                    Render(dialog, folder, $"shift-mixed-close-{language}-640");
                    Click(dialog, "FormSave");
                });
                if (store.CurrentShift is not null)
                    throw new Exception("Mixed cash shift did not close.");
                var lbp = Balance(store, id, "LBP");
                var usd = Balance(store, id, "USD");
                Equal(Known(lbp.Expected, "LBP expected"), 5_250m,
                    "Expected physical LBP incorrect");
                Equal(Known(usd.Expected, "USD expected"), 1m,
                    "Expected physical USD includes noncash payments");
                Equal(Known(lbp.Difference, "LBP variance"), 0m,
                    "Physical LBP difference changed with exchange rate");
                Equal(Known(usd.Difference, "USD variance"), 0m,
                    "Physical USD difference changed with exchange rate");
                var row = Row(owner, id);
                // After closing, the row reads 105,250, which is the 5,250 LBP plus 1 USD taken at
                // the new 100,000 rate, while the difference stays 0.
                Displayed(row, "المتوقع", "LBP", 105_250m);
                Displayed(row, "الفعلي", "LBP", 105_250m);
                Displayed(row, "الفرق", "LBP", 0m);
                Render(owner, folder, $"shift-mixed-history-{language}");
                // The details button acts on the selected grid row, so the closed shift is
                // selected before the dialog is opened.
                Find<DataGrid>(owner, "ShiftGrid").SelectedItem = row;
                Nested(owner, "ShiftDetails", dialog =>
                {
                    var details = Find<DataGrid>(dialog, "ShiftCurrencyDetails");
                    // Each currency row in the details grid is matched by its code and its
                    // expected, actual and difference cells are parsed back to decimals for exact
                    // comparison.
                    foreach (var pair in new[] { ("LBP", 5_250m), ("USD", 1m) })
                    {
                        var item = details.Items.OfType<DataRowView>()
                            .Single(value => Equals(value["العملة"], pair.Item1));
                        Equal(Money.Parse((string)item["المتوقع"]), pair.Item2,
                            "Detailed expected count is wrong");
                        Equal(Money.Parse((string)item["الفعلي"]), pair.Item2,
                            "Detailed actual count is wrong");
                        Equal(Money.Parse((string)item["الفرق"]), 0m,
                            "Detailed variance is wrong");
                    }
                    // The details grid must keep at least 100 pixels of height when its dialog is
                    // shrunk to 640 by 440.
                    dialog.Width = 640;
                    dialog.Height = 440;
                    Pump(dialog);
                    if (details.ActualHeight < 100)
                        throw new Exception("Compact cash details cannot show its rows.");
                    Render(dialog, folder, $"shift-currency-details-{language}-640");
                    dialog.Close();
                });
            });
        }
        finally
        {
            owner.FinishSmoke();
        }
    }

    /// <summary>
    /// Uses a second currency with three decimals, set up with a rate of 3.25 and made the
    /// secondary currency, to check a count of 12.345 survives opening, closing, storage and
    /// display.
    /// </summary>
    private static void ThirdCurrency(
        Action<string, Action> check,
        string folder,
        string language)
    {
        using var store = Store.Create(Path.Combine(folder,
            $"shift-kwd-{language}-{Guid.NewGuid():N}.db"),
            "Three-decimal cash", "USD", "admin", "ShiftSmoke123");
        store.Login("admin", "ShiftSmoke123", false);
        store.SetCurrencyRate("KWD", 3.25m);
        store.SetSecondaryCurrency("KWD");
        var owner = Open(store);
        try
        {
            Find<ComboBox>(owner, "DisplayCurrency").SelectedItem = "KWD";
            Pump(owner);
            check.Invoke(
                $"{language} three-decimal KWD cash counts retain their original precision without a USD-cent roundtrip",
                () =>
            {
                Nested(owner, "OpenShift", dialog =>
                {
                    // Three decimals are used on purpose: rounding to two places would give 12.34
                    // or 12.35, and the exact Equal checks would then fail.
                    Find<AmountBox>(dialog, "Field_opening_KWD").Text = "12.345";
                    Click(dialog, "FormSave");
                });
                if (store.CurrentShift is not { } id)
                    throw new Exception("KWD shift did not open.");
                Nested(owner, "CloseShift", dialog =>
                {
                    Equal(Amount(dialog, "Field_actual_KWD"), 12.345m,
                        "KWD closing default lost precision");
                    Click(dialog, "FormSave");
                });
                var balance = Balance(store, id, "KWD");
                Equal(Known(balance.Actual, "KWD count"), 12.345m,
                    "KWD actual amount lost precision");
                Equal(Known(balance.Difference, "KWD difference"), 0m,
                    "Identical KWD counts have a difference");
                var row = Row(owner, id);
                // Opening, expected and actual all show 12.345 KWD and the difference shows 0,
                // formatted with the KWD number format.
                foreach (var column in new[] { "الافتتاحي", "المتوقع", "الفعلي" })
                    Displayed(row, column, "KWD", 12.345m);
                Displayed(row, "الفرق", "KWD", 0m);
            });
        }
        finally
        {
            owner.FinishSmoke();
        }
    }

    /// <summary>
    /// Covers a shift opened only with a base amount, whose original notes are unknown, and then
    /// checks that date columns sort by time after being shown as readable text.
    /// </summary>
    private static void LegacyAndDates(
        Action<string, Action> check,
        string folder,
        string language)
    {
        using var store = Store.Create(Path.Combine(folder,
            $"shift-legacy-{language}-{Guid.NewGuid():N}.db"),
            "Historical cash review", "USD", "admin", "ShiftSmoke123");
        store.Login("admin", "ShiftSmoke123", false);
        store.SetDollarRate(89_500m);
        // Opened through the store with a base amount of 56 before the window exists, so no
        // per-currency opening count is recorded.
        var legacy = store.OpenShift(56);
        var owner = Open(store);
        try
        {
            Find<ComboBox>(owner, "DisplayCurrency").SelectedItem = "LBP";
            Pump(owner);
            check.Invoke(
                $"{language} legacy rounded shift data remains explicitly estimated and unknown cash denominations are never fabricated",
                () =>
            {
                var report = store.ShiftCashReports().Single(row => row.Id == legacy);
                // The report must flag the opening counts as not known, and every currency row
                // must have a null opening.
                if (report.OpeningCountsKnown ||
                    report.Currencies.Any(row => row.Opening is not null))
                    throw new Exception("Legacy base-only opening was presented as a known original count.");
                // The row still displays an LBP value: 56 hundredths of 89,500 is 50,120.
                Displayed(Row(owner, legacy), "الافتتاحي", "LBP", 50_120m);
                var label = Convert.ToString(Row(owner, legacy)["دقة العد"],
                    CultureInfo.InvariantCulture) ?? "";
                // The precision cell must carry the estimate wording of the active language,
                // matched without regard to case.
                if (!label.Contains(language == "en" ? "Estimat" : "تقديري", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Legacy conversion is missing its estimate label: " + label);
                Nested(owner, "CloseShift", dialog =>
                {
                    // Both count fields must stay empty because the drawer's original notes are
                    // unknown, and a warning naming the older shift must appear in the dialog.
                    if (Find<AmountBox>(dialog, "Field_actual_LBP").Text.Length != 0 ||
                        Find<AmountBox>(dialog, "Field_actual_USD").Text.Length != 0)
                        throw new Exception("An older unknown drawer was prefilled with guessed denomination counts.");
                    if (!Tree(dialog).OfType<TextBlock>().Any(text =>
                            text.Text.Contains(language == "en" ? "older shift" : "وردية قديمة",
                                StringComparison.OrdinalIgnoreCase)))
                        throw new Exception("Older shift warning is absent.");
                    dialog.Close();
                });
                // The legacy shift is closed through the store, not the form, and the actual
                // counts must still be reported as unknown afterwards.
                store.CloseShift(56, "Legacy fixture");
                owner.Cash();
                Pump(owner);
                if (store.ShiftCashReports().Single(row => row.Id == legacy)
                    .ActualCountsKnown)
                    throw new Exception("Legacy closing amount was backfilled as an original cash count.");
                Render(owner, folder, $"shift-legacy-{language}");
            });

            check.Invoke(
                $"{language} readable shift timestamps retain chronological ascending and descending header sorting",
                () =>
            {
                // A second shift is opened and closed so the grid has two closed rows to sort.
                var laterShift = store.OpenShift(100);
                store.CloseShift(100, "Older date fixture");
                // Pooling is off so disposing this connection really closes the database file
                // rather than keeping it open in a pool.
                var connection = new SqliteConnectionStringBuilder
                {
                    DataSource = store.Path,
                    Pooling = false
                };
                using (var raw = new SqliteConnection(connection.ToString()))
                {
                    raw.Open();
                    // The timestamps are rewritten so the shift held in laterShift gets earlier
                    // opened and closed times than the legacy shift, reversing their id order; a
                    // correct time sort must then disagree with sorting by id.
                    foreach (var (shift, opened, closed) in new[]
                             {
                                 (legacy, "2026-01-02T10:00:00.0000000Z", "2026-01-02T11:00:00.0000000Z"),
                                 (laterShift, "2025-12-31T10:00:00.0000000Z", "2025-12-31T11:00:00.0000000Z")
                             })
                    {
                        using var command = raw.CreateCommand();
                        // Values go in as parameters; each row is updated by its id.
                        command.CommandText =
                            "UPDATE shifts SET opened=$opened,closed=$closed WHERE id=$id";
                        command.Parameters.AddWithValue("$opened", opened);
                        command.Parameters.AddWithValue("$closed", closed);
                        command.Parameters.AddWithValue("$id", shift);
                        command.ExecuteNonQuery();
                    }
                }
                // Reloads the shift screen so the grid picks up the rewritten timestamps.
                owner.Cash();
                Pump(owner);
                var grid = Find<DataGrid>(owner, "ShiftGrid");
                void ClickDateHeader()
                {
                    // The header is generated lazily by WPF with the first rows. Scroll
                    // it into existence and invoke its real automation peer instead of
                    // calling the sort handler directly.
                    var openedColumn = grid.Columns.Single(item => item.SortMemberPath == "الفتح");
                    grid.ScrollIntoView(grid.Items[0]!, openedColumn);
                    Pump(owner);
                    // Builds an automation peer for the header presenter and a header item peer
                    // for the opened column, then invokes it the same way an accessibility client
                    // would.
                    var presenter = (DataGridColumnHeadersPresenterAutomationPeer)
                        UIElementAutomationPeer.CreatePeerForElement(
                            Tree(grid).OfType<DataGridColumnHeadersPresenter>().Single())!;
                    ((System.Windows.Automation.Provider.IInvokeProvider)
                        new DataGridColumnHeaderItemAutomationPeer(
                            openedColumn.Header, openedColumn, presenter)).Invoke();
                    Pump(owner);
                }

                // First invocation must sort ascending by time, putting the earlier-dated
                // laterShift row first.
                ClickDateHeader();
                if (!grid.Items.OfType<DataRowView>().Select(row => (long)row["الرقم"])
                        .SequenceEqual(new[] { laterShift, legacy }))
                    throw new Exception("Ascending date sort is lexical or reversed.");
                // A second invocation must toggle to descending order, bringing the legacy shift
                // to the top.
                ClickDateHeader();
                if (!grid.Items.OfType<DataRowView>().Select(row => (long)row["الرقم"])
                        .SequenceEqual(new[] { legacy, laterShift }))
                    throw new Exception("Descending date sort did not toggle.");
            });
        }
        finally
        {
            // Runs after both checks, whether they pass or fail.
            owner.FinishSmoke();
        }
    }
}
