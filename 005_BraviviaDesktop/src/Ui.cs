/*
 * Static WPF helpers that build the app's common controls and turn stored money amounts into
 * displayed text and back. ConfigureCurrency must run first: it loads the rate table, secondary
 * currency and USD/LBP rate from the store, and Exchange, CanExchange, Amount, Display and ToBase
 * all read those shared statics. Amounts move from integer minor units through Money.Major and
 * Exchange into strings formatted for the view currency; input goes the other way through Parse, a
 * precision check and Money.Minor or Money.Convert. Tables pass through Display, which converts
 * money columns to strings and records each one's currency; Grid reads that currency back into
 * two-line headers, and WriteCsv exports the visible columns.
 */
namespace Bravivia.Desktop;
internal static partial class Ui
{
    /// <summary>
    /// A fixed colour that does not follow the theme, unlike Accent, which looks up the theme brush
    /// again on every read.
    /// </summary>
    public static readonly System.Windows.Media.Brush Muted = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(102, 128, 135));
    public static System.Windows.Media.Brush Accent => Themes.Brush("Accent");
    /// <summary>
    /// Null means each amount is shown in its own basis currency; when set, ViewCurrency returns it
    /// for every basis.
    /// </summary>
    public static string DisplayCurrency { get; set; }
    /// <summary>
    /// Number of LBP per USD, used only for the USD/LBP pair; zero means that pair falls back to
    /// the rate table.
    /// </summary>
    public static decimal DollarRate { get; set; }
    /// <summary>
    /// Starts empty so TryGetValue lookups made before ConfigureCurrency simply fail instead of
    /// hitting null.
    /// </summary>
    public static IReadOnlyDictionary<string, decimal> CurrencyRates { get; private set; } = new Dictionary<string, decimal>();
    public static string SecondaryCurrency { get; private set; }
    public static void ConfigureCurrency(Bravivia.Core.Store store)
    {
        CurrencyRates = store.CurrencyRates();
        SecondaryCurrency = store.SecondaryCurrency;
        // For a USD or LBP store the stored rate is used as is; otherwise it is derived from the
        // table as usd / lbp, so rates USD=1 and LBP=0.00001 give 100000 LBP per USD. A missing or
        // non-positive rate leaves 0, which turns the direct pair off.
        DollarRate = store.Currency is "USD" or "LBP" ? store.DollarRate
            : CurrencyRates.TryGetValue("USD", out var usd) && CurrencyRates.TryGetValue("LBP", out var lbp) && usd > 0 && lbp > 0 ? usd / lbp : 0;
    }
    /// <summary>
    /// A currency with 2 minor digits gives "N2", which groups thousands and shows two decimals.
    /// </summary>
    public static string NumberFormat(string currency) => "N" + Bravivia.Core.CurrencyCatalog.Get(currency).MinorDigits;
    public static string Symbol(string currency) => currency == "USD" ? "$" : currency;
    /// <summary>
    /// Mirrors the branches of Exchange, so a true result means Exchange will not throw the
    /// missing-rate exception for this pair.
    /// </summary>
    public static bool CanExchange(string from, string to) => from == to || (from is "USD" or "LBP" && to is "USD" or "LBP" && DollarRate > 0)
        || (CurrencyRates.TryGetValue(from, out var a) && a > 0 && CurrencyRates.TryGetValue(to, out var b) && b > 0);
    public static string SecondaryFor(string basis)
    {
        var viewCurrency = ViewCurrency(basis);
        // When DisplayCurrency differs from the basis, the basis becomes the secondary so the
        // stored value stays visible. Otherwise the configured SecondaryCurrency is used, or the
        // other member of USD/LBP: basis LBP with nothing set gives USD.
        var other = viewCurrency != basis ? basis : SecondaryCurrency ?? (basis == "USD" ? "LBP" : "USD");
        // Null when the pick equals what is already shown or has no usable rate; DualAmount and
        // SecondaryAmount then show no second line.
        return other != viewCurrency && CanExchange(basis, other) ? other : null;
    }
    public static string ViewCurrency(string basis) => DisplayCurrency ?? basis;
    public static System.Windows.Controls.TextBlock Text(string text, double size = 15, bool bold = false) => new LocalizedTextBlock
    {
        Text = text, FontSize = size, FontWeight = bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
        TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(4)
    };
    /// <summary>
    /// Same settings as Text, but a plain TextBlock instead of a LocalizedTextBlock.
    /// </summary>
    public static System.Windows.Controls.TextBlock RawText(string text, double size = 15, bool bold = false) => new()
    {
        Text = text, FontSize = size, FontWeight = bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
        TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(4)
    };
    /// <summary>
    /// Callers name the secondary look secondary, sub or primary, and the automation id id,
    /// automationId, toolId or name; each set means the same.
    /// </summary>
    public static System.Windows.Controls.Button Button(string label, System.Action action, bool secondary = false, string id = null,
        bool sub = false, bool primary = false, string automationId = null, string toolId = null, string name = null)
    {
        // Folds the alias parameters into secondary and id, so id takes the first non-null of id,
        // automationId, toolId and name.
        secondary |= sub || primary; id ??= automationId ?? toolId ?? name;
        var b = new LocalizedButton { Content = label };
        if (secondary)
        {
            // Resource references rather than fixed brushes, so the colours update when the
            // theme's resources change.
            b.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "AccentSoft");
            b.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Accent");
        }
        // In multi-colour themes a role taken from the label replaces the secondary background;
        // "Accent" or no role keeps what was set above.
        if (Themes.Multi)
        {
            var role = Themes.ButtonRole(label);
            if (role != null && role != "Accent")
            {
                b.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, role);
                b.Foreground = System.Windows.Media.Brushes.White;
            }
        }
        if (id != null) System.Windows.Automation.AutomationProperties.SetAutomationId(b, id);
        // Routes the click through Try, so an exception from the action becomes a message box
        // instead of escaping the event handler.
        b.Click += (_, _) => Try(action);
        return b;
    }
    public static System.Windows.Controls.Button ProductButton(System.Action action, string id, ProductClickGate gate = null)
    {
        // With no gate supplied each button gets its own gate, so separate buttons do not share
        // one.
        gate ??= new(null);
        var b = Button("", () => gate.TryRun(action), true, id);
        // Release mode fires on mouse-up, so a press that is dragged off the button does nothing.
        b.ClickMode = System.Windows.Controls.ClickMode.Release;
        // Held Enter or Space must not repeat the click.
        b.PreviewKeyDown += (_, e) => { if (e.IsRepeat && e.Key is System.Windows.Input.Key.Enter or System.Windows.Input.Key.Space) e.Handled = true; };
        return b;
    }
    public static void Try(System.Action action)
    {
        // Business rule violations are shown as information without logging; database and other
        // failures are logged and shown as errors.
        try { action(); }
        catch (Bravivia.Core.BusinessException ex) { L.Message(ex.Message, "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
        {
            App.Log(ex);
            // 19 is a constraint violation, 5 means the database is busy.
            L.Message(ex.SqliteErrorCode == 19 ? "البيانات مكررة أو تخالف قواعد النظام. راجع الباركود واسم المستخدم والمبالغ."
                : ex.SqliteErrorCode == 5 ? "قاعدة الشركة مشغولة. انتظر قليلًا ثم حاول مجددًا." : "تعذر الوصول إلى قاعدة البيانات. راجع سجل الأخطاء.", "ميزان", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        catch (Exception ex) { App.Log(ex); L.Message("تعذر إكمال العملية: " + ex.Message, "ميزان", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
    }
    public static bool Confirm(string text) => L.Message(text, "تأكيد", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;
    public static string Amount(long v, string currency)
    {
        var display = ViewCurrency(currency);
        // Converts minor units to major in the stored currency, exchanges into the view currency,
        // then formats with that currency's digits under the invariant culture so the separators
        // do not depend on the machine locale.
        return Exchange(Bravivia.Core.Money.Major(v, currency), currency, display).ToString(NumberFormat(display), System.Globalization.CultureInfo.InvariantCulture) + " " + Symbol(display);
    }
    public static System.Windows.Controls.StackPanel DualAmount(long amount, string basis, double size = 24)
    {
        var p = new System.Windows.Controls.StackPanel();
        p.Children.Add(Text(Amount(amount, basis), size, true));
        // The second line appears only when a distinct, exchangeable secondary currency exists for
        // this basis.
        if (SecondaryFor(basis) != null)
        {
            var secondary = Text(SecondaryAmount(amount, basis), 12);
            secondary.Foreground = Muted;
            System.Windows.Automation.AutomationProperties.SetAutomationId(secondary, "SecondaryAmount");
            p.Children.Add(secondary);
        }
        return p;
    }
    public static string SecondaryAmount(long amount, string basis)
    {
        var secondary = SecondaryFor(basis);
        // Returns an empty string when there is no secondary, so callers can bind the text without
        // a null check.
        if (secondary == null) return "";
        return Exchange(Bravivia.Core.Money.Major(amount, basis), basis, secondary).ToString(NumberFormat(secondary), System.Globalization.CultureInfo.InvariantCulture) + " " + Symbol(secondary);
    }
    /// Editable prefill for amount inputs: the amount in its own currency,
    /// no symbol, formatted with the invariant culture.
    public static string InputAmount(long v, string currency) =>
        Bravivia.Core.Money.Major(v, currency).ToString(NumberFormat(currency), System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Takes untyped values, as from a binding, and formats the parsed amount with the given
    /// currency's minor digits.
    /// </summary>
    public static string TenderAmount(object amount, object currency) =>
        Bravivia.Core.Money.Parse(Convert.ToString(amount, System.Globalization.CultureInfo.InvariantCulture) ?? "0").ToString(NumberFormat((string)currency), System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Keeps every significant decimal but drops trailing zeros, so 89500.50 shows as "89,500.5".
    /// </summary>
    public static string RateAmount(object rate) =>
        Bravivia.Core.Money.Parse(Convert.ToString(rate, System.Globalization.CultureInfo.InvariantCulture) ?? "0")
            .ToString("#,##0.############################", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Same conversion as Amount without the symbol, giving an editable value in the view currency.
    /// </summary>
    public static string ViewInput(long v, string basis) => Exchange(Bravivia.Core.Money.Major(v, basis), basis, ViewCurrency(basis)).ToString(NumberFormat(ViewCurrency(basis)), System.Globalization.CultureInfo.InvariantCulture);
    public static long ToBase(string text, string inputCurrency, string basis)
    {
        var value = Bravivia.Core.Money.Parse(text);
        // Rejects input finer than the input currency allows: with 2 digits, 1.234 rounds to 1.23,
        // which differs, so it throws.
        if (decimal.Round(value, Bravivia.Core.CurrencyCatalog.Get(inputCurrency).MinorDigits) != value) throw new Bravivia.Core.BusinessException("دقة المبلغ غير صالحة للعملة.");
        // The rate passed on is the value of one input unit in the basis currency, taken from the
        // same Exchange logic used for display.
        return Bravivia.Core.Money.Convert(value, inputCurrency, basis, Exchange(1, inputCurrency, basis));
    }
    public static decimal Exchange(decimal amount, string from, string to)
    {
        // A same-currency request returns the amount unchanged even when no rates are loaded.
        if (from == to) return amount;
        if (from is "USD" or "LBP" && to is "USD" or "LBP" && DollarRate > 0)
            return from == "USD" ? amount * DollarRate : amount / DollarRate;
        if (!CurrencyRates.TryGetValue(from, out var fromRate) || fromRate <= 0 || !CurrencyRates.TryGetValue(to, out var toRate) || toRate <= 0)
            throw new Bravivia.Core.BusinessException("سعر صرف غير متوفر لهذه العملة.");
        // Both rates are measured against one common unit, so multiplying by the source rate and
        // dividing by the target rate goes through that unit.
        return amount * fromRate / toRate;
    }
    public static long Minor(string text, string currency)
    {
        var major = Bravivia.Core.Money.Parse(text);
        // Same precision rule as ToBase, checked before conversion so an amount is never silently
        // rounded.
        if (decimal.Round(major, Bravivia.Core.CurrencyCatalog.Get(currency).MinorDigits) != major) throw new Bravivia.Core.BusinessException("المبلغ يحتوي على منازل عشرية أكثر مما تسمح به العملة.");
        var v = Bravivia.Core.Money.Minor(major, currency); // integer arithmetic from here on
        // Money.Valid is called only for its checks; its result is not used.
        Bravivia.Core.Money.Valid(v);
        return v;
    }
    public static System.Windows.Controls.Border Card(System.Windows.UIElement child, System.Windows.Thickness? padding = null) => new()
    {
        Child = child, Background = System.Windows.Media.Brushes.White, CornerRadius = new System.Windows.CornerRadius(14),
        BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(225, 234, 231)), BorderThickness = new System.Windows.Thickness(1),
        Padding = padding ?? new System.Windows.Thickness(16), Margin = new System.Windows.Thickness(6)
    };
    public static System.Windows.Controls.WrapPanel Row(params System.Windows.UIElement[] controls)
    {
        var p = new System.Windows.Controls.WrapPanel();
        foreach (var c in controls) p.Children.Add(c);
        return p;
    }
    public static System.Windows.Controls.DatePicker DateInput(DateTime date) => new()
    {
        SelectedDate = date,
        Width = 180,
        // The calendar follows the app's flow direction and language:
        // `en-GB` in English, `ar-LB` otherwise.
        CalendarStyle = new System.Windows.Style(typeof(System.Windows.Controls.Calendar))
        {
            Setters =
            {
                new System.Windows.Setter(System.Windows.FrameworkElement.FlowDirectionProperty, L.Flow),
                new System.Windows.Setter(System.Windows.FrameworkElement.LanguageProperty,
                    System.Windows.Markup.XmlLanguage.GetLanguage(L.IsEnglish ? "en-GB" : "ar-LB"))
            }
        }
    };
    /// <summary>
    /// CanContentScroll false makes the viewer scroll by pixels instead of by child items; panning
    /// is limited to vertical touch drags.
    /// </summary>
    public static System.Windows.Controls.ScrollViewer Scroll(System.Windows.UIElement element) => new SmoothScrollViewer
    {
        Content = element,
        VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
        PanningMode = System.Windows.Controls.PanningMode.VerticalOnly,
        CanContentScroll = false
    };
    /// <summary>
    /// Returns a new table holding only visible columns. Money columns become strings in the view
    /// currency, while every other column keeps its type and values.
    /// </summary>
    public static System.Data.DataTable Display(System.Data.DataTable source, string currency, params string[] moneyColumns)
    {
        var viewCurrency = ViewCurrency(currency);
        var visible = VisibleColumns(source).ToArray();
        var result = new System.Data.DataTable();
        foreach (System.Data.DataColumn column in visible)
        {
            // Money columns turn into strings here, so Grid recognises them by their recorded
            // currency rather than by their type.
            var c = result.Columns.Add(column.ColumnName, moneyColumns.Contains(column.ColumnName) ? typeof(string) : column.DataType);
            c.Caption = column.Caption;
            if (moneyColumns.Contains(column.ColumnName)) SetMoneyHeader(c, viewCurrency);
            else if (column.ExtendedProperties["Bravivia.DisplayCurrency"] is string sourceCurrency) SetMoneyHeader(c, sourceCurrency);
        }
        foreach (System.Data.DataRow row in source.Rows)
        {
            var target = result.NewRow();
            foreach (System.Data.DataColumn column in visible)
                target[column.ColumnName] = !moneyColumns.Contains(column.ColumnName) ? row[column]
                    : row[column] is System.DBNull ? "—"
                    : Exchange(Bravivia.Core.Money.Major(Convert.ToInt64(row[column], System.Globalization.CultureInfo.InvariantCulture), currency), currency, viewCurrency).ToString(NumberFormat(viewCurrency), System.Globalization.CultureInfo.InvariantCulture);
            result.Rows.Add(target);
        }
        // A money sort must walk the stored minor units, not the formatted
        // strings above.
        foreach (var column in visible.Where(c => moneyColumns.Contains(c.ColumnName)))
            TableSorting.AddMoneyKey(result, result.Columns[column.ColumnName], source, column.ColumnName);
        return result;
    }
    /// <summary>
    /// Marks a column as money in the view currency without converting its values, for tables built
    /// without Display.
    /// </summary>
    public static void MoneyHeader(System.Data.DataColumn column, string basis) => SetMoneyHeader(column, ViewCurrency(basis));
    private static void SetMoneyHeader(System.Data.DataColumn column, string currency)
    {
        column.Caption = column.ColumnName + " (" + currency + ")";
        // Grid reads this extended property to build the two-line header, and Display reads it to
        // carry the currency forward.
        column.ExtendedProperties["Bravivia.DisplayCurrency"] = currency;
    }
    public static IEnumerable<System.Data.DataColumn> VisibleColumns(System.Data.DataTable table) => table.Columns.Cast<System.Data.DataColumn>().Where(TableSorting.Visible);
    /// <summary>
    /// Goes through DefaultView, so the copy follows the view's current sort and row filter.
    /// </summary>
    public static System.Data.DataTable VisibleData(System.Data.DataTable table) => table.DefaultView.ToTable(false, VisibleColumns(table).Select(c => c.ColumnName).ToArray());
    public static System.Windows.Controls.DataGrid Grid(System.Data.DataTable data)
    {
        // Star width shares spare space among columns; the handler below narrows or widens each
        // one.
        var grid = new System.Windows.Controls.DataGrid { ItemsSource = data.DefaultView, ColumnWidth = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star), MinColumnWidth = 80, Margin = new System.Windows.Thickness(6) };
        grid.AutoGeneratingColumn += (_, e) =>
        {
            if (e.Column is System.Windows.Controls.DataGridCheckBoxColumn cb) CheckBoxAppearance.Apply(cb);
            // Looks up the column in the bound table to read its visibility, caption and currency,
            // none of which the event arguments carry.
            var source = grid.ItemsSource is System.Data.DataView view ? view.Table?.Columns[e.PropertyName] : null;
            if (source != null && !TableSorting.Visible(source))
            {
                // Cancelling stops the column from being generated at all, unlike the Collapsed
                // setting below.
                e.Cancel = true;
                return;
            }
            e.Column.Header = L.T(source?.Caption ?? e.PropertyName);
            // Money columns carry their currency on the source column and show
            // it as a second header line.
            var dataCurrency = source?.ExtendedProperties["Bravivia.DisplayCurrency"] as string;
            var moneyColumn = dataCurrency is not null;
            // This column stays in the grid, hidden, so Selected can still read its default field
            // from the row.
            if (e.PropertyName is "الرقم") e.Column.Visibility = System.Windows.Visibility.Collapsed;
            // Keep every column at least as wide as its header.
            var headerWidth = new System.Windows.Media.FormattedText(moneyColumn ? L.T(e.PropertyName) : (string)e.Column.Header, System.Globalization.CultureInfo.CurrentCulture, L.Flow,
                new System.Windows.Media.Typeface(grid.FontFamily, System.Windows.FontStyles.Normal, System.Windows.FontWeights.SemiBold, System.Windows.FontStretches.Normal),
                14, System.Windows.Media.Brushes.Black, 1).WidthIncludingTrailingWhitespace + 28;
            e.Column.MinWidth = System.Math.Max(80, headerWidth);
            // Text-heavy columns get double share and a fixed floor of 180, which replaces the
            // header-based minimum set above.
            if (e.PropertyName is "الصنف" or "الاسم" or "الوصف" or "التفاصيل") { e.Column.Width = new System.Windows.Controls.DataGridLength(2, System.Windows.Controls.DataGridLengthUnitType.Star); e.Column.MinWidth = 180; }
            else if (e.PropertyName is "الباركود" or "التصنيف" or "التاريخ") e.Column.MinWidth = 115;
            if (dataCurrency is not null)
            {
                // Money columns size to their content, with a floor of 105 or the header width.
                e.Column.Width = System.Windows.Controls.DataGridLength.SizeToCells;
                e.Column.MinWidth = System.Math.Max(105, headerWidth);
                var header = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
                var title = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
                title.SetValue(System.Windows.Controls.TextBlock.TextProperty, L.T(e.PropertyName));
                title.SetValue(System.Windows.Controls.TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Center);
                header.AppendChild(title);
                var unit = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
                unit.SetValue(System.Windows.Controls.TextBlock.TextProperty, dataCurrency);
                unit.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 10.0);
                unit.SetValue(System.Windows.Controls.TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Center);
                // Keeps the currency code left to right inside a right-to-left layout.
                unit.SetValue(System.Windows.FrameworkElement.FlowDirectionProperty, System.Windows.FlowDirection.LeftToRight);
                header.AppendChild(unit);
                e.Column.HeaderTemplate = new System.Windows.DataTemplate { VisualTree = header };
            }
            // Text cells trim with an ellipsis and show the full value as a
            // tooltip; numeric cells are centred and read left to right.
            if (e.Column is System.Windows.Controls.DataGridTextColumn text)
            {
                // Based on the application's implicit TextBlock style, so theme settings still
                // apply after the setters are added.
                var style = new System.Windows.Style(typeof(System.Windows.Controls.TextBlock), (System.Windows.Style)System.Windows.Application.Current.FindResource(typeof(System.Windows.Controls.TextBlock)));
                style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.TextTrimmingProperty, System.Windows.TextTrimming.CharacterEllipsis));
                style.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding(e.PropertyName)));
                // Money columns are strings after Display, so they count as numeric through their
                // currency rather than their property type.
                if (moneyColumn || e.PropertyType == typeof(long) || e.PropertyType == typeof(int)
                    || e.PropertyType == typeof(double) || e.PropertyType == typeof(decimal))
                {
                    style.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.FlowDirectionProperty, System.Windows.FlowDirection.LeftToRight));
                    style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Center));
                    var numericHeader = new System.Windows.Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader), (System.Windows.Style)System.Windows.Application.Current.FindResource(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)));
                    numericHeader.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Center));
                    e.Column.HeaderStyle = numericHeader;
                }
                text.ElementStyle = style;
            }
        };
        // Runs after the column handler is attached, so the handler is already in place when
        // AutoGeneratingColumn fires.
        TableSorting.Attach(grid);
        KeyboardActions.Default(grid);
        return grid;
    }
    public static long Selected(System.Windows.Controls.DataGrid grid, string field = "الرقم")
    {
        // Grids bound to objects rather than a DataView fall back to the IIdentifiedRow id; with
        // no selection the user is told to pick a row.
        if (grid.SelectedItem is not System.Data.DataRowView row)
        {
            if (grid.SelectedItem is IIdentifiedRow identified) return identified.Id;
            throw new Bravivia.Core.BusinessException("اختر سطرًا أولًا.");
        }
        // The field must hold an integer value; the default is the hidden column that Grid
        // collapses.
        return Convert.ToInt64(row[field], System.Globalization.CultureInfo.InvariantCulture);
    }
    public static void Export(System.Windows.Controls.DataGrid grid, string fileName)
    {
        if (grid.ItemsSource is not System.Data.DataView view) throw new Bravivia.Core.BusinessException("لا توجد بيانات للتصدير.");
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = fileName + ".csv" };
        // A cancelled dialog returns quietly without a message.
        if (dialog.ShowDialog() != true) return;
        // ToTable copies the view's rows in its current sort and filter order; WriteCsv then keeps
        // only visible columns.
        WriteCsv(view.ToTable(), dialog.FileName);
        L.Message("تم حفظ التقرير.", "ميزان", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
    }
    public static void WriteCsv(System.Data.DataTable table, string path)
    {
        var columns = VisibleColumns(table).ToArray();
        // The UTF-8 byte order mark helps spreadsheet tools recognise the encoding of Arabic text;
        // an existing file is overwritten.
        using var writer = new System.IO.StreamWriter(path, false, new System.Text.UTF8Encoding(true));
        // Headers use the translated captions, so money columns keep their currency suffix.
        writer.WriteLine(string.Join(",", columns.Select(c => Csv(L.T(c.Caption)))));
        foreach (System.Data.DataRow row in table.Rows) writer.WriteLine(string.Join(",", columns.Select(c => Csv(row[c]))));
    }
    internal static string Csv(object v)
    {
        var text = System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "";
        // A value starting with =, +, - or @ after leading spaces, or with a tab or carriage
        // return, gets a leading apostrophe so spreadsheets read it as text; "-5" is written as
        // "'-5".
        if (text.TrimStart().StartsWith('=') || text.TrimStart().StartsWith('+') || text.TrimStart().StartsWith('-') || text.TrimStart().StartsWith('@') || text.StartsWith('\t') || text.StartsWith('\r')) text = "'" + text;
        // Every field is quoted and inner quotes are doubled, so commas and line breaks stay
        // inside the field.
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }
}
/// <summary>A grid row that is an object rather than a DataRowView, with the id Ui.Selected reads.</summary>
internal interface IIdentifiedRow { long Id { get; } }
