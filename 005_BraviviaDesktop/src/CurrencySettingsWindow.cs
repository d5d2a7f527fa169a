/*
 * Shows the stored exchange rates in a grid and opens a modal editor to add or change one
 * currency's rate. Refresh builds a DataTable from Store.CurrencyRates and shows each rate as an
 * equation "1 X = n Y", oriented by DefaultDirection. QuotedRate turns the stored value into the
 * number shown, or uses the dollar_rate setting for the USD/LBP pair. CreateEditor's local
 * functions share closure flags: Currency resets the editor when the currency changes, the
 * direction handler inverts the amount, and Update redraws the preview. Save writes through Store,
 * then refreshes the grid and calls the updated callback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Bravivia.Core;

namespace Bravivia.Desktop;

internal sealed class CurrencySettingsWindow : Window
{
    private readonly Store _store;
    /// <summary>
    /// Called after a successful save so the owner can redraw amounts that depend on the rates.
    /// </summary>
    private readonly Action _updated;
    private readonly DataGrid _grid;
    /// <summary>
    /// Forward means the equation starts from the base currency, "1 base = n foreign"; Reverse
    /// means "1 foreign = n base".
    /// </summary>
    private const string Forward = "base_to_foreign";
    private const string Reverse = "foreign_to_base";

    /// <summary>
    /// Uses invariant culture with group separators and up to 28 decimals, and drops trailing
    /// zeros, so 1234.50 prints as "1,234.5".
    /// </summary>
    internal static string RateText(decimal rate) => rate.ToString("#,##0.############################", CultureInfo.InvariantCulture);
    /// <summary>
    /// True only when base and currency are USD and LBP in either order, never for the same code
    /// twice.
    /// </summary>
    private static bool DollarPair(string basis, string currency) => basis != currency && (basis == "USD" || basis == "LBP") && (currency == "USD" || currency == "LBP");
    /// <summary>
    /// Only an LBP base paired with USD reads in reverse, giving "1 USD = n LBP"; every other pair
    /// starts from the base.
    /// </summary>
    private static string DefaultDirection(string basis, string currency) => basis == "LBP" && currency == "USD" ? Reverse : Forward;
    private static string Equation(string from, decimal value, string to) => $"1 {from} = {RateText(value)} {to}";

    public CurrencySettingsWindow(Window owner, Store store, Action updated)
    {
        _store = store; _updated = updated; Owner = owner; Style = (Style)Application.Current.FindResource(typeof(Window));
        Title = L.T("أسعار الصرف"); Width = 760; Height = 590; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(18) };
        var top = new StackPanel();
        top.Children.Add(Ui.Text("العملات وأسعار الصرف", 24, true));
        top.Children.Add(Ui.Text(L.IsEnglish ? "Base currency: " + store.Currency : "العملة الأساسية: " + store.Currency, 15, true));
        top.Children.Add(Ui.Text(L.IsEnglish ? "Read each rate from left to right. Both currencies are shown explicitly. Posted payments keep their original exchange rates."
            : "اقرأ معادلة السعر من اليسار إلى اليمين. تظهر عملتا التحويل بوضوح. تحتفظ الدفعات المعتمدة بأسعار صرفها الأصلية.", 13, false));
        DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        // The grid starts bound to an empty table until Refresh fills it; the column hook restyles
        // the rate column as it is generated.
        _grid = Ui.Grid(new DataTable()); AutomationProperties.SetAutomationId(_grid, "CurrencyRates"); _grid.AutoGeneratingColumn += KeepEquationReadable;
        // Column 0 holds the currency code; the base currency row is never opened for editing.
        var edit = Ui.Button("تعديل", () => { if (_grid.SelectedItem is DataRowView row && (string)row[0] != store.Currency) CreateEditor((string)row[0]).ShowDialog(); }, true, "EditCurrencyRate");
        _grid.SelectionChanged += (_, _) => edit.IsEnabled = _grid.SelectedItem is DataRowView row && (string)row[0] != store.Currency;
        var buttons = new WrapPanel();
        buttons.Children.Add(Ui.Button("إضافة عملة", () => CreateEditor().ShowDialog(), false, "AddCurrencyRate"));
        buttons.Children.Add(edit); buttons.Children.Add(Ui.Button("إغلاق", Close, true, null));
        DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons); root.Children.Add(_grid);
        // Refresh needs _grid assigned, so it runs only after the layout is built; double-click
        // uses the same base-row guard as the Edit button.
        Content = root; Refresh(); KeyboardActions.OpenOnDoubleClick(_grid, () => { if (_grid.SelectedItem is DataRowView row && (string)row[0] != store.Currency) CreateEditor((string)row[0]).ShowDialog(); });
    }

    /// <summary>
    /// Stored values hold base units per one foreign unit, so Forward shows the reciprocal and
    /// Reverse shows the value itself. For USD/LBP, a positive dollar_rate (LBP per USD) replaces
    /// the stored value.
    /// </summary>
    private decimal QuotedRate(string currency, string direction, decimal stored)
    {
        // Example: base LBP with dollar_rate 90000 and direction Reverse gives from = USD, so the
        // quote is 90000. Base USD with direction Forward also starts from USD and gives 90000.
        if (DollarPair(_store.Currency, currency) && decimal.TryParse(_store.Setting("dollar_rate"), NumberStyles.Number, CultureInfo.InvariantCulture, out var dollar) && dollar > 0)
            return (direction == Forward ? _store.Currency : currency) == "USD" ? dollar : 1 / dollar;
        // Example: stored 0.5 shows 2 for Forward and 0.5 for Reverse.
        return direction == Forward ? 1 / stored : stored;
    }

    /// <summary>
    /// selected names the code to reselect after a save; without it, the secondary currency is
    /// selected, or else the first row.
    /// </summary>
    private void Refresh(string? selected = null)
    {
        var table = new DataTable(); table.Columns.Add("العملة"); table.Columns.Add("سعر الصرف"); table.Columns.Add("العرض");
        // The base currency sorts last and the other codes sort alphabetically.
        foreach (var pair in _store.CurrencyRates().OrderBy(pair => pair.Key == _store.Currency ? 1 : 0).ThenBy(pair => pair.Key))
        {
            var isForward = DefaultDirection(_store.Currency, pair.Key) == Forward;
            // The base currency row always shows a rate of 1, whatever is stored for it.
            var quote = pair.Key == _store.Currency ? 1 : QuotedRate(pair.Key, isForward ? Forward : Reverse, pair.Value);
            table.Rows.Add(pair.Key, Equation(isForward ? _store.Currency : pair.Key, quote, isForward ? pair.Key : _store.Currency), L.T(pair.Key == _store.Currency ? "العملة الأساسية" : pair.Key == _store.SecondaryCurrency ? "العملة الثانوية" : ""));
        }
        _grid.ItemsSource = table.DefaultView;
        _grid.SelectedItem = table.DefaultView.Cast<DataRowView>().FirstOrDefault(row => (string)row[0] == (selected ?? _store.SecondaryCurrency)) ?? (table.DefaultView.Cast<DataRowView>().FirstOrDefault());
    }

    /// <summary>
    /// Forces left-to-right flow so the equation keeps its order under a right-to-left layout. It
    /// extends the column's existing ElementStyle rather than replacing it.
    /// </summary>
    private static void KeepEquationReadable(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        if (e.PropertyName != "سعر الصرف" || e.Column is not DataGridTextColumn column) return;
        var style = new Style(typeof(TextBlock), column.ElementStyle);
        style.Setters.Add(new Setter(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
        column.ElementStyle = style; column.MinWidth = 245; column.Width = new DataGridLength(2, DataGridLengthUnitType.Star);
    }

    internal Window CreateEditor(string? selected = null)
    {
        // The base currency is excluded, so it can't be given a rate against itself.
        var choices = CurrencyCatalog.All.Where(item => item.Code != _store.Currency)
            .Select(item => new Choice(item.Code, item.Code + " — " + item.Name)).ToArray();
        var window = new Window { Owner = this, Title = L.T("تعديل سعر الصرف"), Width = 620, Height = 600, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        window.Style = (Style)Application.Current.FindResource(typeof(Window));
        KeyboardActions.DialogKeys(window);
        var root = new DockPanel { Margin = new Thickness(16) }; var panel = new StackPanel();
        panel.Children.Add(Ui.Text("تعديل سعر الصرف", 22, true));
        panel.Children.Add(Ui.Text(L.IsEnglish ? "Enter the amount shown by the equation. You can reverse its direction without changing its value." : "أدخل المبلغ كما يظهر في المعادلة. يمكنك عكس اتجاهها دون تغيير قيمة التحويل.", 13, false));
        panel.Children.Add(Ui.Text("العملة", 14, false));
        ComboBox currency = new()
        {
            ItemsSource = choices, SelectedValuePath = "Value", SelectedValue = selected ?? _store.SecondaryCurrency
        };
        AutomationProperties.SetAutomationId(currency, "CurrencyRateCurrency");
        panel.Children.Add(currency);
        ComboBox direction = new() { SelectedValuePath = "Value" };
        AutomationProperties.SetAutomationId(direction, "CurrencyRateDirection");
        panel.Children.Add(direction);
        Grid equation = new() { FlowDirection = FlowDirection.LeftToRight, Margin = new(4, 8, 4, 4) };
        equation.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        equation.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        equation.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        TextBlock fromLabel = Ui.RawText("", 18, true); AmountBox amount = new() { FontSize = 24, MinWidth = 100 }; TextBlock toLabel = Ui.RawText("", 18, true);
        AutomationProperties.SetAutomationId(amount, "CurrencyRateValue"); Grid.SetColumn(amount, 1); Grid.SetColumn(toLabel, 2);
        equation.Children.Add(fromLabel); equation.Children.Add(amount); equation.Children.Add(toLabel); panel.Children.Add(equation);
        TextBlock quote = Ui.RawText("", 17, true); quote.FlowDirection = FlowDirection.LeftToRight; AutomationProperties.SetAutomationId(quote, "CurrencyRateQuote"); panel.Children.Add(quote);
        TextBlock reciprocal = Ui.RawText("", 12, false); reciprocal.FlowDirection = FlowDirection.LeftToRight; reciprocal.Foreground = Ui.Muted; AutomationProperties.SetAutomationId(reciprocal, "CurrencyRateReciprocal"); panel.Children.Add(reciprocal);
        TextBlock validation = Ui.Text("", 12, false); AutomationProperties.SetAutomationId(validation, "CurrencyRateValidation"); panel.Children.Add(validation);
        TextBlock secondaryLabel = Ui.Text("العملة الثانوية", 14, false);
        ComboBox secondary = new() { SelectedValuePath = "Value" }; AutomationProperties.SetAutomationId(secondary, "CurrencyRateSecondary");
        // Only users with the admin role see or change the secondary currency.
        secondaryLabel.Visibility = secondary.Visibility = _store.User?.Role == "admin" ? Visibility.Visible : Visibility.Collapsed;
        panel.Children.Add(secondaryLabel); panel.Children.Add(secondary);
        panel.Children.Add(Ui.Text(L.IsEnglish ? "The secondary currency appears below prices and totals. Saving updates current displays; previous payments remain unchanged." : "تظهر العملة الثانوية أسفل الأسعار والإجماليات. الحفظ يحدّث العرض الحالي، وتبقى الدفعات السابقة بأسعارها الأصلية.", 12, false));
        // initialized keeps handlers idle during construction; changing suppresses Update and
        // direction inversion while Currency rewrites controls; oldDirection lets a direction
        // switch know whether to invert the amount.
        bool initialized = false, changing = false; var oldDirection = Forward;
        Button save = Ui.Button("حفظ سعر الصرف", Save, false, "SaveCurrencyRate"); save.IsDefault = true;

        string SelectedCurrency() => (currency.SelectedItem as Choice)?.Value ?? _store.SecondaryCurrency;
        string Direction() => (direction.SelectedItem as Choice)?.Value ?? DefaultDirection(_store.Currency, SelectedCurrency());
        // Parses the amount and rejects a zero, a negative value, or a value so large that its
        // reciprocal rounds to zero in decimal. It then checks the value in the form it will be
        // saved: dollar_rate form for an admin on USD/LBP, otherwise stored form. The check allows
        // up to 1,000,000,000.
        bool TryRate(out decimal value)
        {
            value = 0;
            try { value = Money.Parse(amount.Text); if (value <= 0) return false; var reciprocal = 1 / value; if (reciprocal <= 0) return false; var isForward = Direction() == Forward; var canonical = DollarPair(_store.Currency, SelectedCurrency()) && _store.User?.Role == "admin" ? ((isForward ? _store.Currency : SelectedCurrency()) == "USD" ? value : reciprocal) : (isForward ? reciprocal : value); return canonical > 0 && canonical <= 1000000000m; }
            catch (Exception ex) when (ex is BusinessException or OverflowException) { return false; }
        }
        void Save()
        {
            // Re-validates at save time, since Save can run from the default key as well as the
            // button.
            if (!TryRate(out var value)) throw new BusinessException("أدخل سعر صرف موجبًا وصالحًا.");
            var code = SelectedCurrency(); var isForward = Direction() == Forward;
            // Example: base LBP, USD, Reverse, amount 90000 starts from USD, so dollar_rate
            // becomes 90000. Non-admins fall through to the per-currency rate.
            if (DollarPair(_store.Currency, code) && _store.User?.Role == "admin") _store.SetDollarRate((isForward ? _store.Currency : code) == "USD" ? value : 1 / value);
            else _store.SetCurrencyRate(code, isForward ? 1 / value : value);
            if (_store.User?.Role == "admin" && secondary.SelectedItem is Choice choice && choice.Value != _store.SecondaryCurrency) _store.SetSecondaryCurrency(choice.Value);
            // The grid is refreshed with the edited code selected before the owner is notified and
            // the dialog closes.
            Refresh(code); _updated(); window.Close();
        }
        void Update()
        {
            if (changing) return;
            var from = Direction() == Forward ? _store.Currency : SelectedCurrency(); var to = Direction() == Forward ? SelectedCurrency() : _store.Currency;
            // Save is enabled only while the amount parses as a valid rate.
            fromLabel.Text = $"1 {from} ="; toLabel.Text = to; var valid = TryRate(out var rate); save.IsEnabled = valid;
            // The reciprocal line lets the user check the inverse, e.g. 1 USD = 90,000 LBP also
            // shows 1 LBP ≈ 0.0000111… USD.
            quote.Text = valid ? Equation(from, rate, to) : $"1 {from} = … {to}"; reciprocal.Text = valid ? $"1 {to} ≈ {RateText(1 / rate)} {from}" : ""; validation.Text = valid ? "" : L.T("أدخل سعر صرف موجبًا وصالحًا.");
        }
        void Currency()
        {
            // Each currency change resets the direction to its default, so the loaded amount
            // matches the direction shown.
            changing = true; var code = SelectedCurrency(); oldDirection = DefaultDirection(_store.Currency, code);
            direction.ItemsSource = new[] { new Choice(Forward, $"1 {_store.Currency} → {code}"), new Choice(Reverse, $"1 {code} → {_store.Currency}") };
            direction.SelectedValue = oldDirection; direction.FlowDirection = FlowDirection.LeftToRight;
            // A currency with no stored rate starts with a blank amount, which leaves Save
            // disabled.
            var rates = _store.CurrencyRates(); amount.Text = rates.TryGetValue(code, out var stored) ? RateText(QuotedRate(code, oldDirection, stored)) : "";
            var current = (secondary.SelectedItem as Choice)?.Value ?? _store.SecondaryCurrency;
            // Secondary options are limited to currencies that already have a rate, plus the one
            // being edited.
            secondary.ItemsSource = choices.Where(item => rates.ContainsKey(item.Value) || item.Value == code).ToArray();
            // Keeps the current secondary choice when it is still offered; otherwise it falls back
            // to the edited currency.
            secondary.SelectedValue = ((IEnumerable<Choice>)secondary.ItemsSource).Any(item => item.Value == current) ? current : code;
            changing = false; Update();
        }
        // The editor's initial selection is set before this handler attaches, so the first
        // populate is done by the explicit Currency() call at the end.
        currency.SelectionChanged += (_, _) => { if (initialized) Currency(); };
        direction.SelectionChanged += (_, _) =>
        {
            if (changing || !initialized) return;
            var next = Direction();
            // Flipping direction inverts a valid amount, e.g. 0.5 becomes 2, so the conversion
            // itself stays the same; an invalid amount is left unchanged.
            if (next != oldDirection)
            {
                try { var value = Money.Parse(amount.Text); if (value > 0 && 1 / value > 0) { changing = true; amount.Text = RateText(1 / value); changing = false; } }
                catch (Exception ex) when (ex is BusinessException or OverflowException) { }
            }
            oldDirection = next; Update();
        };
        // Selecting all the text on load lets typing replace the loaded rate at once.
        amount.TextChanged += (_, _) => Update(); window.Loaded += (_, _) => amount.SelectAll();
        WrapPanel buttons = new(); buttons.Children.Add(save); var cancel = Ui.Button("إلغاء", window.Close, true, "CancelCurrencyRate"); cancel.IsCancel = true; buttons.Children.Add(cancel);
        DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons); root.Children.Add(Ui.Scroll(panel)); window.Content = root;
        // initialized must be true before Currency() runs, or the first populate would be ignored
        // by the handlers it triggers.
        initialized = true; Currency(); InitialFocus.Prefer(window, amount); return window;
    }
}
