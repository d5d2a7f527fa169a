using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using Bravivia.Core;

namespace Bravivia.Desktop;
public sealed partial class MainWindow
{
#if false // One JournalWindow is built, in MainWindow.Management.cs, with the rows and save of this one.
    /// <summary>
    /// Builds and shows a modal editor for one journal voucher; a null draft opens an empty
    /// voucher, otherwise its lines are loaded. Closing via save refreshes the accounting view.
    /// </summary>
    void JournalWindow(JournalEntry? draft)
    {
        Window window = new() { Title = draft is null ? L.T("قيد يومية جديد") : string.Format(L.T("تعديل قيد يومية %s"), draft.Number), Width = 1024, Height = 470, MinWidth = 975, MinHeight = 360, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        ObservableCollection<JournalRow> rows = [];
        CheckBox copy = new() { Content = L.T("يضيف نسخة جديدة من هذا القيد إلى الأيام الـ30/الأشهر الـ 6 بعد"), Margin = new(8) };
        TextBox description = new() { MaxLength = 250, Text = draft?.Description ?? "" };
        DataGrid grid = Ui.Grid(new string[] { "الرقم", "الحساب", "العملة", "السعر", "معادل", "مدين", "دائن", "ملاحظة" }, null, rows, editable: true);
        Bravivia.Desktop.Desktop.ConfigureJournalGrid(grid);
        DatePicker date = Ui.Date(draft?.Date ?? Calendar.Today(_baseCurrency), _settings, 160);
        // New rows inherit values from the given source row, or from the current last row when no
        // source is given, so repeated lines need less typing.
        JournalRow AddRow(bool select = true, JournalRow? source = null) { JournalRow added = new(); if (source is not null) added.CopyForwardFrom(source); else if (rows.Count > 0) added.CopyForwardFrom(rows[^1]); rows.Add(added); if (select) { grid.SelectedItem = added; grid.ScrollIntoView(added); } return added; }
        // Replaces every line with one placeholder row whose account id comes from a local counter
        // that only grows while this window is open, ticks the copy option and appends an empty
        // row after it.
        var clone = 0L; void NewClone() { rows.Clear(); rows.Add(new() { Account = new() { Id = ++clone, Code = $"#{JournalRow.Entries.Count - 1}" } }); copy.IsChecked = true; AddRow(); }
        DataGridTemplateColumn Column(string field, string label, double width, bool amount = false, bool last = false)
        {
            FrameworkElementFactory box = new(amount ? typeof(AmountBox) : typeof(TextBox));
            box.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(field) { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
            box.SetValue(MinHeightProperty, 38.0);
            if (field != nameof(JournalRow.Note)) box.SetValue(FlowDirectionProperty, System.Windows.FlowDirection.LeftToRight);
            if (field == nameof(JournalRow.Rate)) box.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(nameof(JournalRow.RateEquation)));
            // Tab on the last amount column moves to the next line instead of the next cell;
            // Shift+Tab and other columns keep the grid's default navigation.
            box.AddHandler(System.Windows.Input.Keyboard.PreviewKeyDownEvent, new System.Windows.Input.KeyEventHandler((sender, e) =>
            {
                if (!last || e.Key != System.Windows.Input.Key.Tab || System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift)) return;
                if (sender is not FrameworkElement element || element.DataContext is not JournalRow row) return;
                // A new line is only appended when the current row is the last one and has data,
                // so tabbing through an empty trailing row does not keep adding rows.
                int next = rows.IndexOf(row); if (next == rows.Count - 1 && row.HasData) AddRow(true, null);
                // Selection is deferred through the dispatcher so it runs after the grid finishes
                // handling the key.
                if (next + 1 < rows.Count) { e.Handled = true; window.Dispatcher.BeginInvoke(() => SelectLine(rows[next + 1])); }
            }));
            return new DataGridTemplateColumn { Header = L.T(label), CellTemplate = new DataTemplate { VisualTree = box }, Width = width };
        }
        // Columns are rebuilt here so each cell is an always-editable text box with two-way
        // binding updated on every keystroke.
        grid.Columns.Clear();
        grid.Columns.Add(Column(nameof(JournalRow.Code), "الرقم", 120, last: false)); grid.Columns.Add(Column(nameof(JournalRow.Account), "الحساب", 330)); grid.Columns.Add(Column(nameof(JournalRow.Currency), "العملة", 30));
        grid.Columns.Add(Column(nameof(JournalRow.Rate), "السعر", 80, amount: true)); grid.Columns.Add(Column(nameof(JournalRow.ForeignAmount), "معادل", 85, amount: true));
        grid.Columns.Add(Column(nameof(JournalRow.Debit), "مدين", 130, amount: true)); grid.Columns.Add(Column(nameof(JournalRow.Credit), "دائن", 130, amount: true, last: true));
        grid.Columns.Add(Column(nameof(JournalRow.Note), "ملاحظة", 150));
        grid.ColumnHeaderHeight = 40;
        // Ensures an empty voucher starts with one row; a loaded draft clears it and rebuilds from
        // its lines.
        AddRow();
        if (draft is { Lines.Count: > 0 })
        {
            rows.Clear();
            // Rate 1 and zero amounts are shown as empty text, so a blank field stands for those
            // values when the draft is reopened. Foreign amounts always display decimals
            // regardless of the user's settings.
            foreach (var line in draft.Lines) rows.Add(new() { Account = new() { Id = line.AccountId, Code = line.AccountCode, Name = line.AccountName }, Code = line.AccountCode, Currency = line.Currency, Rate = line.Rate == 1 ? "" : Calendar.DisplayAmount(line.Rate, _settings), ForeignAmount = line.ForeignAmount == 0 ? "" : Calendar.DisplayAmount(line.ForeignAmount, new(ShowDecimals: true)), RateEquation = line.RateEquation, Debit = line.Debit == 0 ? "" : Calendar.DisplayAmount(line.Debit, _settings), Credit = line.Credit == 0 ? "" : Calendar.DisplayAmount(line.Credit, _settings), Note = line.Note });
            // Keeps one empty trailing row after the loaded lines for typing new ones.
            AddRow();
        }
        void Save(bool post)
        {
            // Commits any cell still being edited so its text reaches the row before lines are
            // collected.
            grid.CommitEdit();
            // Rows without data are dropped; an id and revision of 0 mark a new voucher rather
            // than an update.
            var lines = rows.Where(r => r.HasData).Select(r => r.ToEntry()).ToArray();
            // When no date is picked, today's date is used; the date is stored as yyyy-MM-dd.
            _store.SaveJournalEntry(draft?.Id ?? 0L, draft?.Revision ?? 0L, (date.SelectedDate ?? Calendar.Today(_baseCurrency)).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), description.Text, lines, copy.IsChecked == true, post);
            window.Close(); Accounting();
        }
        Action DeleteLine = () =>
        {
            if (grid.SelectedItem is not JournalRow row) return;
            // The grid never ends with zero rows; the selection moves to the row now at the
            // removed index, or to the last row when the removed one was last.
            int index = rows.IndexOf(row); rows.Remove(row); if (rows.Count == 0) AddRow(false, null); SelectLine(rows[Math.Clamp(index, 0, rows.Count - 1)]); ConfigureJournalGrid();
        };
        var save = L.Button("حفظ", () => Save(false));
        var saveAndPost = L.Button("حفظ واعتماد", () => Save(true));
        var newLine = L.Button("سطر جديد", () => SelectLine(AddRow(true, null)));
        var deleteLine = L.Button("حذف السطر", DeleteLine, IsFinite: true);
        var cloneBtn = L.Button("نسخ الحساب", NewClone);
        var panel = Ui.Panel(L.T("التاريخ"), date, L.T("وصف عام"), description, L.T("الحسابات والمبالغ (استخدم تاب للتنقل بين الحقول)"), grid, L.T("الدائن بالمدين وسعر الصرف. الملاحظة خاطئة إن لم تعكس الدائن بالمدين"), newLine, cloneBtn, copy);
        panel.Children.Add(Ui.RightRow(L.Button("خروج", window.Close), save, deleteLine, saveAndPost));
        window.Content = new Border { Padding = new(10), Child = panel };
        window.Loaded += (_, _) => SelectLine(rows[0]);
        window.ShowDialog();
    }
#endif
    void JournalGrid(DataGrid grid)
    {
        DataTable table = new(); table.Columns.Add("Id", typeof(long)); table.Columns.Add("التاريخ"); table.Columns.Add("الوصف"); table.Columns.Add("مدين", typeof(long)); table.Columns.Add("دائن", typeof(long));
        foreach (var entry in _store.JournalDrafts()) table.Rows.Add(entry.Id, entry.Date, entry.Description, entry.Debit, entry.Credit);
        grid.ItemsSource = Ui.Display(table, _baseCurrency, "مدين", "دائن").DefaultView;
    }
    /// <summary>
    /// Reloads the drafts list after the editor closes so edits and posts show up.
    /// </summary>
    void EditJournalDraft(DataGrid grid) { long id = Ui.Selected(grid); JournalWindow(_store.GetJournalEntry(id)).ShowDialog(); JournalGrid(grid); }
}

/// <summary>
/// Text box that inserts thousands separators while typing and keeps the caret beside the same
/// digit.
/// </summary>
internal sealed class AmountBox : TextBox
{
    bool _formatting;
    public AmountBox()
    {
        Style = (Style)Application.Current.FindResource(typeof(TextBox));
        FlowDirection = System.Windows.FlowDirection.LeftToRight;
        TextChanged += (_, e) => Format(e);
        LostKeyboardFocus += (_, _) => Format();
    }
    /// <summary>
    /// Returns the input unchanged unless, after removing Arabic and Latin group separators and
    /// mapping the Arabic decimal mark to '.', it is an optional minus, digits and at most one
    /// fractional part. Example: "1234567.5" becomes "1,234,567.5"; the fraction is never grouped.
    /// </summary>
    internal static string Group(string value)
    {
        string raw = Passwords.NormalizePin(value).Replace("٬", "").Replace(",", "").Replace('٫', '.');
        if (!System.Text.RegularExpressions.Regex.IsMatch(raw, @"^-?\d*(\.\d*)?$")) return value;
        bool negative = raw.StartsWith('-'); var parts = (negative ? raw[1..] : raw).Split('.', 2); string whole = parts[0];
        for (int i = whole.Length - 3; i > 0; i -= 3) whole = whole.Insert(i, ",");
        return (negative ? "-" : "") + whole + (parts.Length == 2 ? "." + parts[1] : "");
    }
    void Format(TextChangedEventArgs? change = null)
    {
        // Setting Text below raises TextChanged again; this flag stops that reentry.
        if (_formatting) return;
        string formatted = Group(Text); if (formatted == Text) return;
        int caret = CaretIndex;
        if (change?.Changes.Count == 1)
        {
            // For a single edit, a caret inside the edited span is moved to the end of the
            // inserted text before counting.
            var edit = change.Changes.Single(); int edited = edit.Offset + Math.Max(edit.AddedLength, edit.RemovedLength);
            if (caret >= edit.Offset && caret <= edited) caret = edit.Offset + edit.AddedLength;
        }
        // Counts the non-separator characters before the caret, then places the caret after the
        // same count in the new text. Example: "1234|" has 4, so in "1,234" the caret ends after
        // index 5.
        int digits = Text[..Math.Min(caret, Text.Length)].Count(c => c is not ',' and not '٬');
        _formatting = true;
        try { Text = formatted; int index = 0, seen = 0; while (index < Text.Length && seen < digits) { if (Text[index] != ',') seen++; index++; } CaretIndex = index; }
        finally { _formatting = false; }
    }
}
