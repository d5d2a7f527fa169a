/*
 * Builds a modal dialog from a list of Field descriptions, creating one input control per field
 * and recording it under the field's Key. The save callback runs when the submit button is clicked
 * or Ctrl+S is pressed. DialogResult is set to true, closing the window, only after save returns,
 * so save reads values through Get, Number or Amount while the controls are still live. AddTab can
 * be called after construction to move the fields into a first tab and add further tabs beside it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using Bravivia.Core;

namespace Bravivia.Desktop;

sealed class FormWindow : Window
{
    /// <summary>
    /// Dictionary.Add throws on a repeated key, so every Field.Key in one form must be unique.
    /// </summary>
    readonly Dictionary<string, Control> _controls = [];

    public FormWindow(string title, IReadOnlyList<Field> fields, Action<FormWindow> save, Window? owner = null,
        string button = "حفظ", string? note = null)
    {
        Style = (Style)Application.Current.FindResource(typeof(Window));
        KeyboardActions.DialogKeys(this);
        Title = L.T(title); Width = 520; MaxHeight = 850; SizeToContent = SizeToContent.Height; MinHeight = 250;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Owner = owner;
        var page = new DockPanel { Margin = new(24) };
        // The save button is placed first in the row, which the cast of Children[0] below relies
        // on.
        var actions = Ui.Row(Ui.Button(button, () =>
        {
            save(this);
            DialogResult = true;
        }, false, "FormSave"), Ui.Button("إلغاء", () => DialogResult = false, true));
        DockPanel.SetDock(actions, Dock.Bottom);
        page.Children.Add(actions);
        var submit = (Button)actions.Children[0]; submit.IsDefault = true;
        var submitCommand = new RoutedCommand();
        // Ctrl+S raises Click on the submit button itself, so it runs exactly the same handler as
        // a mouse click.
        CommandBindings.Add(new CommandBinding(submitCommand, (_, _) => submit.RaiseEvent(new(Button.ClickEvent))));
        InputBindings.Add(new KeyBinding(submitCommand, Key.S, ModifierKeys.Control));
        var body = new StackPanel();
        body.Children.Add(Ui.Text(title, 24, true));
        if (!string.IsNullOrEmpty(note)) body.Children.Add(Ui.Text(note, 14));
        foreach (var field in fields)
        {
            Control input;
            // Flag wins over Secret and Choices, and a checkbox carries its own label, so no
            // separate caption is added above it.
            if (field.Flag)
                input = new CheckBox { Content = L.T(field.Label), IsChecked = field.Value == "1" };
            else
            {
                body.Children.Add(Ui.Text(field.Label, 14));
                if (field.Secret) input = new PasswordInput { Password = field.Value };
                else if (field.Choices is not null)
                {
                    // If no choice matches Value, a non-editable box falls back to the first
                    // choice, or to null when the list is empty. An editable box keeps no
                    // selection and shows the raw Value as text. For example, Value "x" with no
                    // matching choice and Editable false selects the first choice, so Get then
                    // returns that choice's Value, not "x".
                    input = new ComboBox { ItemsSource = field.Choices, IsEditable = field.Editable, IsTextSearchEnabled = true,
                        SelectedItem = field.Choices.FirstOrDefault(x => x.Value == field.Value)
                            ?? (field.Editable ? null : field.Choices.FirstOrDefault()) };
                    if (field.Editable) ((ComboBox)input).Text = field.Value;
                }
                else
                {
                    var amount = field.Numeric || field.Key is "price" or "limit" or "debit" or "cost" or "residual"
                        or "exchange" or "opening" or "actual" or "amount" or "credit";
                    var text = amount ? new AmountBox() : new TextBox();
                    text.Text = field.Value; text.AcceptsReturn = field.Long;
                    text.TextWrapping = field.Long ? TextWrapping.Wrap : TextWrapping.NoWrap; text.MinHeight = field.Long ? 80 : 43;
                    // This key list differs from the amount list above: "quantity", for instance,
                    // is laid out left to right but gets a plain TextBox.
                    text.FlowDirection = field.Numeric || field.Key is "barcode" or "minimum" or "opening" or "username" or "quantity"
                        or "exchange" or "price" or "phone" or "limit" or "cost" or "lock" or "code" or "date" or "actual" or "amount" or "expiry" or "factor" or "tax"
                          ? FlowDirection.LeftToRight : L.Flow;
                    input = text;
                }
            }
            //  Surface the machine key to UI automation so that drivers (and the
            //  functional suite) address a field independently of its Arabic label.
            //  It names the semantic field, never a client, a balance, or a quantity.
            AutomationProperties.SetAutomationId(input, "Field_" + field.Key);
            _controls.Add(field.Key, input);
            body.Children.Add(input);
        }
        page.Children.Add(Ui.Scroll(body));
        Content = page;
        // The first field in list order gets focus, whatever its control type.
        if (_controls.Values.FirstOrDefault() is { } first) InitialFocus.Prefer(this, first);
    }

    /// <summary>
    /// Text boxes are trimmed but passwords are not. A non-editable combo returns the selected
    /// Choice's Value, or "" when nothing is selected. An editable combo returns its typed text,
    /// not a Choice Value. Checkboxes give "1" or "0", matching how Flag fields are built. An
    /// unknown key throws KeyNotFoundException.
    /// </summary>
    public string Get(string key) => _controls[key] switch
    {
        TextBox t => t.Text.Trim(),
        PasswordInput p => p.Password,
        PasswordBox p => p.Password,
        ComboBox { IsEditable: false } c => (c.SelectedItem as Choice)?.Value ?? "",
        ComboBox c => c.Text.Trim(),
        CheckBox c => c.IsChecked == true ? "1" : "0",
        _ => "",
    };

    internal Control FieldControl(string key) => _controls[key];
    TabControl? _tabs;

    internal TabItem AddTab(string header, UIElement content)
    {
        // Only the first call restructures the page. Later calls just append a tab.
        if (_tabs is null)
        {
            // Move the fields into a Details tab, leaving the action row fixed at the foot.
            var page = (DockPanel)Content!;
            // The scrolled field body is the last child because the action row was added first.
            // Moving it keeps the controls in _controls, so Get still works.
            var fields = page.Children[^1]; page.Children.Remove(fields);
            var tabs = new TabControl();
            tabs.Items.Add(new TabItem { Header = L.T("بيانات الصنف"), Content = fields });
            page.Children.Add(tabs);
            _tabs = tabs;
        }
        // Unlike the first tab, this header is used as given, without L.T.
        var item = new TabItem { Header = header, Content = content };
        _tabs.Items.Add(item);
        return item;
    }

    public decimal Number(string key) => Money.Parse(Get(key));
    public long Amount(string key, string currency) => Ui.Minor(Get(key), currency);
}
