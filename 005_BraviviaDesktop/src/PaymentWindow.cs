/*
 * A modal dialog records payment against a fixed total held in the store currency. It accepts
 * amounts in two currencies, can group entered amounts into separate payments, and lets the
 * cashier pick the currency in which change is returned. The two amount boxes form a draft: Draft
 * passes them, together with the still-unpaid remainder, to CashTender.CalculateCurrencies, and
 * Preview reruns that calculation after every edit to refresh the change labels, the
 * return-currency choices and the paid/remaining summary. AddDraft turns a draft into a
 * PaymentBatch, and Confirm commits any pending draft, applies the credit checks, then passes
 * every payment and the chosen contact id to the submit callback.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Bravivia.Core;

namespace Bravivia.Desktop;

internal sealed class PaymentWindow : Window
{
    /// <summary>
    /// Holds the payments that one calculation produced, so deleting a batch removes its change
    /// entry together with its tenders. ToString is the text the list box shows for each batch.
    /// </summary>
    private sealed record PaymentBatch(IReadOnlyList<Payment> Payments)
    {
        public override string ToString() => string.Join(" • ", Payments.Select(p => (p.IsChange ? "باقٍ" : p.Method == "cash" ? "نقدي" : "بطاقة") + " " + Format(p.Amount, p.Currency)));
    }

    private readonly Store _store;
    private readonly long _total;
    private readonly Action<IReadOnlyList<Payment>, long?> _submit;
    private readonly List<PaymentBatch> _batches = new();
    /// <summary>
    /// The values "cash" and "card" are passed to the tender calculation and tested in the batch
    /// labels.
    /// </summary>
    private readonly ComboBox _method = new() { ItemsSource = new Choice[] { new("cash", "نقدي"), new("card", "بطاقة / بنك") }, SelectedIndex = 0 };
    private readonly AmountBox _first = new(), _second = new();
    private readonly RadioButton _returnFirst = new(), _returnSecond = new();
    private readonly TextBlock _firstChange = Ui.Text("", 21, true), _secondChange = Ui.Text("", 21, true);
    private readonly ListBox _list = new() { MinHeight = 65, MaxHeight = 110 };
    private readonly UniformGrid _summary = new() { Columns = 2 };
    private readonly TextBlock _preview = Ui.Text("", 14, true);
    private readonly TextBlock _notice = Ui.Text("", 14);
    private readonly Expander _details = new() { Header = L.T("عميل، بطاقة أو دفعات متعددة"), Margin = new(4, 10, 4, 4) };
    private readonly ComboBox? _contact;
    private readonly Button _done;
    private readonly Func<string, bool> _confirmCancel;
    /// <summary>
    /// _internal mutes event handlers while the code itself changes boxes or radio buttons. _dirty
    /// marks user edits for the close prompt. _submitted lets the window close without asking.
    /// _creditReviewed records that the credit summary has already been shown once. _prefilled
    /// marks that the primary box still holds the auto-filled remainder.
    /// </summary>
    private bool _internal, _dirty, _submitted, _creditReviewed, _prefilled;
    /// <summary>
    /// Starts as the store currency and falls back to it whenever the chosen currency cannot return
    /// the change exactly.
    /// </summary>
    private string _changeCurrency;
    private readonly string _firstCurrency, _secondCurrency;
    private readonly IReadOnlyDictionary<string, decimal> _rates;
    /// <summary>
    /// Rebuilt by flattening every batch on each access; nothing is cached.
    /// </summary>
    private List<Payment> Payments => _batches.SelectMany(b => b.Payments).ToList();
    /// <summary>
    /// Converts each stored payment to the store currency using that payment's own rate, and
    /// subtracts change entries. For example, a tender worth 120 and a change entry worth 20 give
    /// 100 paid.
    /// </summary>
    private long Paid => Payments.Sum(p => Money.Convert(p.Amount, p.Currency, _store.Currency, p.Rate) * (p.IsChange ? -1 : 1));
    private AmountBox Primary => _first;
    /// <summary>
    /// A blank box counts as zero. A parse failure surfaces as a BusinessException, which Edited
    /// and Preview catch.
    /// </summary>
    private static decimal Value(AmountBox input) => Money.Parse(string.IsNullOrWhiteSpace(input.Text) ? "0" : input.Text);
    private static string Format(decimal amount, string currency) => amount.ToString(Ui.NumberFormat(currency), CultureInfo.InvariantCulture) + " " + currency;

    public PaymentWindow(Window owner, Store store, long total, string title, IReadOnlyList<Contact>? contacts, Action<IReadOnlyList<Payment>, long?> submit, Func<string, bool>? confirmCancel = null)
    {
        Style = (Style)Application.Current!.FindResource(typeof(Window));
        Owner = owner; _store = store; _total = total; _submit = submit; _changeCurrency = store.Currency;
        _confirmCancel = confirmCancel ?? Ui.Confirm;
        _firstCurrency = store.Currency;
        _secondCurrency = store.SecondaryCurrency;
        _rates = store.CurrencyRates();
        Ui.ConfigureCurrency(store);
        Title = L.T(title); Width = 650; MaxHeight = 850; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new(18) };
        var header = new StackPanel(); header.Children.Add(Ui.Text(title + " — إجمالي الفاتورة", 22, true));
        header.Children.Add(Ui.DualAmount(total, store.Currency, 26));
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var footer = new StackPanel();
        AutomationProperties.SetAutomationId(_notice, "PaymentWarning");
        footer.Children.Add(_notice);
        // _done is created here, before any handler can run ResetCredit, which rewrites its
        // content.
        _done = Ui.Button("اعتماد الدفع", Confirm, secondary: false, id: "ConfirmPayment");
        _done.IsDefault = true;
        footer.Children.Add(Ui.Row(_done, Ui.Button("إلغاء", Close, secondary: true)));
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        var body = new StackPanel();
        var received = new UniformGrid { Columns = 2 };
        StyleReceived(_first, _firstCurrency, received); StyleReceived(_second, _secondCurrency, received);
        body.Children.Add(received);
        // The rate line stays empty unless the rate table has an entry for the secondary currency.
        var rate = _rates.TryGetValue(_secondCurrency, out var dollarRate) ? "1 " + _secondCurrency + " = " + Format(dollarRate, _firstCurrency) : "";
        var rateText = Ui.Text(rate, 12); rateText.FlowDirection = FlowDirection.LeftToRight; rateText.TextAlignment = L.Alignment;
        body.Children.Add(Ui.Row(rateText, Ui.Text(_rates.ContainsKey(_secondCurrency) ? "• يمكنك إدخال العملتين معًا" : "حدد سعر الدولار في الإعدادات لتفعيل العملة الأخرى", 12)));
        // Clearing also resets the credit review and reruns the preview, so the summary and change
        // labels match the empty boxes.
        body.Children.Add(Ui.Row(Ui.Button("المبلغ المطلوب بالضبط", FillRemaining, secondary: true, id: "ExactPayment"), Ui.Button("مسح المبالغ", () => { ClearDraft(); _dirty = true; ResetCredit(); Preview(); }, secondary: true)));
        var returnArea = new StackPanel { Children = { Ui.Text("الباقي للعميل — اختر عملة الإرجاع", 17, true) } };
        var options = new UniformGrid { Columns = 2 };
        StyleChange(_returnFirst, _firstChange, _firstCurrency, options); StyleChange(_returnSecond, _secondChange, _secondCurrency, options);
        returnArea.Children.Add(options);
        AutomationProperties.SetAutomationId(_preview, "PaymentChangePreview");
        returnArea.Children.Add(_preview);
        body.Children.Add(Ui.Card(returnArea, new(10)));
        body.Children.Add(_summary);
        AutomationProperties.SetAutomationId(_details, "PaymentDetails");
        var details = new StackPanel();
        if (contacts is not null)
        {
            details.Children.Add(Ui.Text("العميل / المورد — مطلوب للرصيد الآجل", 13));
            // The first choice has an empty value, which long.TryParse in Confirm rejects, so it
            // yields a null customer.
            _contact = new ComboBox { ItemsSource = new Choice[] { new("", "دون عميل / مورد") }.Concat(contacts.Select(c => new Choice(c.Id.ToString(CultureInfo.InvariantCulture), c.Name))).ToList(), SelectedIndex = 0 };
            AutomationProperties.SetAutomationId(_contact, "PaymentContact");
            details.Children.Add(_contact);
            // Picking another contact discards an earlier credit review, so the two-step
            // confirmation starts again.
            _contact.SelectionChanged += (_, _) => ResetCredit();
        }
        details.Children.Add(Ui.Text("طريقة هذه الدفعة", 13));
        details.Children.Add(_method);
        details.Children.Add(Ui.Row(Ui.Button("إضافة هذه الدفعة", AddDraft, secondary: true, id: "AddPayment"), Ui.Button("حذف الدفعة", DeletePayment, secondary: true, id: "DeletePayment")));
        details.Children.Add(_list);
        details.Children.Add(Ui.Text("للدفع المعتاد: اكتب المبلغ ثم اضغط اعتماد الدفع مباشرة.", 12));
        _details.Content = details; body.Children.Add(_details);
        root.Children.Add(Ui.Scroll(body)); Content = root;
        _first.TextChanged += (_, _) => Edited(_first);
        _second.TextChanged += (_, _) => Edited(_second);
        _method.SelectionChanged += (_, _) => { ResetCredit(); Preview(); };
        // The prompt appears only before submission, and only when batches exist or the user has
        // typed amounts. A false answer from the callback cancels the close.
        Closing += (_, e) => { if (!_submitted && (_batches.Count > 0 || (_dirty && (_first.Text.Length > 0 || _second.Text.Length > 0))) && !_confirmCancel("توجد مبالغ لم تُعتمد. هل تريد إلغاء الدفع والعودة للفاتورة؟")) e.Cancel = true; };
        // Prefills the primary box with the whole remainder, so a single payment needs only one
        // click on confirm.
        Refresh(); FillRemaining();
        // Selecting all the text lets typing replace the prefilled amount.
        Loaded += (_, _) => { Primary.Focus(); Primary.SelectAll(); };
    }

    private void Edited(AmountBox input)
    {
        if (_internal) return;
        // While the prefilled total is still untouched, typing a positive amount in the other box
        // clears the primary box so the two are not summed. For example, with 100 prefilled in the
        // first box, typing 50 in the second empties the first. A parse failure in the other box
        // is ignored here; Preview reports it.
        if (_prefilled && input != Primary)
            try { if (Value(input) > 0) { _internal = true; try { Primary.Clear(); _prefilled = false; } finally { _internal = false; } } }
            catch (BusinessException) { }
        else _prefilled = false;
        _dirty = true; ResetCredit(); Preview();
    }

    /// <summary>
    /// Rejects negative amounts and leaves out zero amounts. The amount due is the total minus the
    /// batches already paid, and the currency argument selects the currency for change.
    /// </summary>
    private TenderCalculation Draft(string currency)
    {
        var first = Value(_first);
        var second = Value(_second);
        if (first < 0 || second < 0) throw new BusinessException("المبلغ المستلم لا يمكن أن يكون سالبًا.");
        var amounts = new List<(decimal Amount, string Currency)>();
        if (first > 0) amounts.Add((first, _firstCurrency));
        if (second > 0) amounts.Add((second, _secondCurrency));
        return CashTender.CalculateCurrencies(_total - Paid, _store.Currency, amounts, _rates, currency, ((Choice)_method.SelectedItem).Value);
    }

    private void ClearDraft()
    {
        // Raised so the TextChanged events fired by Clear do not run Edited.
        _internal = true;
        try { _first.Clear(); _second.Clear(); _dirty = false; _prefilled = false; }
        finally { _internal = false; }
    }

    private void FillRemaining()
    {
        ClearDraft();
        // Writes the unpaid remainder as a major-unit amount, formatted for the store currency.
        // _internal keeps Edited from clearing _prefilled straight away.
        _internal = true; try { Primary.Text = Money.Major(_total - Paid, _store.Currency).ToString(Ui.NumberFormat(_store.Currency), CultureInfo.InvariantCulture); _prefilled = true; } finally { _internal = false; }
        ResetCredit(); Preview();
    }

    private void AddDraft()
    {
        // An empty draft adds nothing, so no empty batch can appear in the list.
        if (Value(_first) == 0 && Value(_second) == 0) return;
        // Uses the chosen return currency, so the stored change entry is in that currency. Errors
        // from Draft propagate and no batch is added.
        var calculation = Draft(_changeCurrency);
        _batches.Add(new(calculation.Payments)); ClearDraft(); ResetCredit(); Refresh();
    }
    private void DeletePayment()
    {
        if (_list.SelectedItem is not PaymentBatch batch) throw new BusinessException("اختر دفعة.");
        _batches.Remove(batch); ResetCredit(); Refresh();
    }
    /// <summary>
    /// Undoes the first step of the credit confirmation and hides the notice.
    /// </summary>
    private void ResetCredit() { _creditReviewed = false; _done.Content = L.T("اعتماد الدفع"); _notice.Text = ""; _notice.Visibility = Visibility.Collapsed; }

    private void Preview()
    {
        // Also skips calls made during its own radio-button updates, because the Checked handler
        // returns early while _internal is set.
        if (_internal) return;
        var paid = Paid;
        _done.IsEnabled = true;
        _internal = true;
        try
        {
            var first = Value(_first); var second = Value(_second); TenderCalculation? quote = null;
            // The quote is priced in the store currency; it supplies the change amount and the
            // portion applied to the bill.
            if (first != 0 || second != 0) quote = Draft(_store.Currency);
            var change = quote?.Change ?? 0;
            bool CanReturn(string currency) => _rates.ContainsKey(currency);
            // A currency is offered for change only if it has a rate and, when there is change,
            // Draft succeeds when that currency is the return currency.
            bool Exact(string currency)
            {
                if (!CanReturn(currency)) return false;
                if (quote is null || change == 0) return true;
                try { Draft(currency); return true; }
                catch (BusinessException) { return false; }
            }
            // Adds the pending draft's applied amount so the summary counts it before it becomes a
            // batch.
            paid += quote?.Applied ?? 0;
            _returnFirst.IsEnabled = Exact(_firstCurrency);
            _returnSecond.IsEnabled = Exact(_secondCurrency);
            // If the chosen return currency has just become unusable, the choice falls back to the
            // store currency before the radio buttons are set.
            if ((_changeCurrency == _firstCurrency && !_returnFirst.IsEnabled) || (_changeCurrency == _secondCurrency && !_returnSecond.IsEnabled)) _changeCurrency = _store.Currency;
            _returnFirst.IsChecked = _changeCurrency == _firstCurrency;
            _returnSecond.IsChecked = _changeCurrency == _secondCurrency;
            foreach (var (label, currency, button) in new[] { (_firstChange, _firstCurrency, _returnFirst), (_secondChange, _secondCurrency, _returnSecond) })
            {
                // Converts the change from store minor units to major units, then divides by the
                // currency's rate. For example, change of 30 at a rate of 15 shows as 2.
                decimal amount = Money.Major(change, _store.Currency);
                if (_rates.TryGetValue(currency, out var rate)) amount /= rate;
                // A trailing "≈" marks an amount that cannot be returned exactly in that currency.
                label.Text = CanReturn(currency) ? Format(amount, currency) + (button.IsEnabled ? "" : " ≈") : "—";
                button.ToolTip = button.IsEnabled ? "أعد هذا المبلغ فقط" : "لا يمكن تسديد الباقي بدقة بهذه العملة؛ استخدم العملة الأساسية";
            }
            // Shows the exact change amount in the chosen currency, as calculated by Draft.
            _preview.Text = change > 0 ? "أعد للعميل فقط: " + Format(Draft(_changeCurrency).ChangeAmount, _changeCurrency)
                : _total - paid > 0 ? "المتبقي على العميل: " + Ui.Amount(_total - paid, _store.Currency) : "المبلغ كامل — لا يوجد باقٍ";
        }
        catch (BusinessException ex) { _preview.Text = ex.Message; _firstChange.Text = _secondChange.Text = "—"; _done.IsEnabled = false; }
        finally { _internal = false; }
        // Runs after the finally block even when an error occurred, using paid as far as it was
        // computed.
        _summary.Children.Clear();
        foreach (var (label, value) in new[] { ("المسدد", paid), ("المتبقي", _total - paid) })
        {
            var panel = new StackPanel(); panel.Children.Add(Ui.Text(label)); panel.Children.Add(Ui.DualAmount(value, _store.Currency, 18)); _summary.Children.Add(panel);
        }
    }

    private void Refresh()
    {
        // Setting null first makes the list reread the same List instance after it changes.
        _list.ItemsSource = null; _list.ItemsSource = _batches;
        _list.Visibility = _batches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        Preview();
    }

    private void Confirm()
    {
        // Pending amounts become a batch first; an error there stops confirmation.
        if (Value(_first) != 0 || Value(_second) != 0) AddDraft();
        // Any choice whose value does not parse as a number, including the empty first choice,
        // gives a null customer.
        long? customer = long.TryParse((_contact?.SelectedItem as Choice)?.Value, out var id) ? id : null;
        var missing = _total - Paid;
        if (missing > 0)
        {
            if (customer is null)
            {
                _details.IsExpanded = true; _notice.Text = "بقي " + Ui.Amount(missing, _store.Currency) + ". أضف المبلغ أو اختر عميلًا / موردًا لتسجيله آجلًا."; _notice.Visibility = Visibility.Visible; _contact?.BringIntoView(); _contact?.Focus();
                return;
            }
            // First click: shows what is paid and what goes on credit, then relabels the button.
            // Second click: submits, unless something has reset the review in between.
            if (!_creditReviewed)
            {
                _creditReviewed = true;
                _notice.Text = "المسدد " + Ui.Amount(Paid, _store.Currency) + "، والمتبقي الآجل " + Ui.Amount(missing, _store.Currency) + ". ستُحفظ الفاتورة «" + (Paid == 0 ? "غير مسددة" : "مسددة جزئيًا") + "».";
                _notice.Visibility = Visibility.Visible; _done.Content = L.T("تأكيد الرصيد الآجل واعتماد"); return;
            }
        }
        // _submitted is set before DialogResult closes the window, so the Closing handler does not
        // ask for confirmation.
        _submit(Payments, customer); _submitted = true; DialogResult = true;
    }

    /// <summary>
    /// Builds one amount card per currency and disables it when that currency has no rate. The
    /// automation id includes the currency code.
    /// </summary>
    private void StyleReceived(AmountBox input, string currency, UniformGrid received)
    {
        var stack = new StackPanel { Children = { Ui.Text("المستلم بـ " + currency, 16, true) } };
        input.FontSize = 23; input.MinHeight = 48; input.ToolTip = L.T("المبلغ الذي استلمته فعليًا"); AutomationProperties.SetAutomationId(input, "Received" + currency); AutomationProperties.SetName(input, L.T("المستلم بـ ") + currency);
        var row = new Grid(); row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(input);
        // Opens the keypad seeded with the current value. An accepted result is written back as
        // invariant-culture text, which triggers Edited.
        var keypad = Ui.Button("⌨", () => { var keys = new KeypadWindow(this, L.T("المستلم بـ ") + currency, Value(input)); if (keys.ShowDialog() == true) input.Text = keys.Value.ToString(CultureInfo.InvariantCulture); }, secondary: true);
        keypad.Padding = new(8); keypad.MinWidth = 38; Grid.SetColumn(keypad, 1); row.Children.Add(keypad);
        stack.Children.Add(row);
        var card = Ui.Card(stack, new(8));
        received.Children.Add(card);
        var enabled = _rates.ContainsKey(currency);
        input.IsEnabled = keypad.IsEnabled = enabled;
        if (!enabled) card.ToolTip = L.T("حدد سعر الدولار في الإعدادات لتفعيل هذه العملة");
    }

    /// <summary>
    /// The shared GroupName makes the two return buttons mutually exclusive. Checked ignores
    /// programmatic changes made under _internal.
    /// </summary>
    private void StyleChange(RadioButton button, TextBlock amount, string currency, UniformGrid options)
    {
        var stack = new StackPanel(); stack.Children.Add(Ui.Text("الباقي بـ " + currency, 14)); amount.FlowDirection = FlowDirection.LeftToRight; stack.Children.Add(amount); button.Content = stack;
        button.GroupName = "ReturnCurrency"; button.Margin = new(6); button.VerticalContentAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(button, "Return" + currency); AutomationProperties.SetAutomationId(amount, "Change" + currency);
        button.Checked += (_, _) => { if (_internal) return; _changeCurrency = currency; ResetCredit(); Preview(); };
        options.Children.Add(button);
    }
}
