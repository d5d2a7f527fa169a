/*
 * Builds the modal confirmation dialog for permanently deleting one invoice. It loads the document
 * once to show its number, kind, contact and total, collects a reason and a deletion password, and
 * passes both to the store's DeleteDocument. Success sets DialogResult, which closes the dialog. A
 * BusinessException is shown inline and the dialog stays open for another attempt.
 */
namespace Bravivia.Desktop;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Bravivia.Core;

internal sealed class InvoiceDeletionWindow : Window
{
    public InvoiceDeletionWindow(Window owner, Store store, long id)
    {
        // Window subclasses do not pick up the implicit Window style, so that style is looked up
        // by type and assigned explicitly.
        Style = (Style)Application.Current.FindResource(typeof(Window));
        // The document is read once here, and all texts below show this snapshot.
        var document = store.GetDocument(id);
        Owner = owner; Title = L.T("حذف الفاتورة ") + document.Number; Width = 600; Height = 570;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        MaxHeight = SystemParameters.WorkArea.Height;
        KeyboardActions.DialogKeys(this);
        var panel = new StackPanel { Margin = new Thickness(26) };
        panel.Children.Add(Ui.Text("حذف الفاتورة " + document.Number, 25, true));
        panel.Children.Add(Ui.Text(document.Kind == "sale"
            ? "فاتورة مبيعات • " + document.Contact : "فاتورة مشتريات • " + document.Contact, 15));
        panel.Children.Add(Ui.Text("الإجمالي: " + Ui.Amount(document.Total, store.Currency), 20, true));
        panel.Children.Add(Ui.Text("سيتم حذف الفاتورة وجميع دفعاتها ومرتجعاتها وقيودها وحركات مخزونها نهائيًا من سجلات العمل.", 17, true));
        panel.Children.Add(Ui.Text("تُعاد حسابات المخزون والصندوق والذمم والتقارير عن فتراتها الأصلية كما لو لم تُسجّل الفاتورة. إذا كانت حركة لاحقة تعتمد عليها، سيظهر سبب يمنع الحذف.", 14));
        panel.Children.Add(Ui.Text("تُحفظ نسخة احتياطية تلقائية وسجل مختصر لعملية الحذف. استعادة الفاتورة تتطلب النسخة الاحتياطية.", 13));
        panel.Children.Add(Ui.Text("سبب الحذف", 15));
        var reason = new TextBox { MaxLength = 200 };
        AutomationProperties.SetAutomationId(reason, "DeletionReason");
        panel.Children.Add(reason);
        panel.Children.Add(Ui.Text("كلمة مرور الحذف", 14));
        // The password field is forced left-to-right inside the right-to-left dialog and is capped
        // at 128 characters.
        var password = new PasswordBox { FlowDirection = FlowDirection.LeftToRight, MaxLength = 128 };
        AutomationProperties.SetAutomationId(password, "DeletionPassword");
        panel.Children.Add(password);
        var error = Ui.Text("");
        // A resource reference keeps the error colour tied to the Danger resource even if that
        // resource changes later.
        error.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
        AutomationProperties.SetAutomationId(error, "DeletionError");
        panel.Children.Add(error);
        var confirm = Ui.Button("تأكيد حذف الفاتورة", () =>
        {
            try
            {
                // Only BusinessException is handled: its message becomes the inline error, and the
                // password is cleared and refocused for a retry. Any other exception propagates
                // out of the click.
                store.DeleteDocument(id, password.Password, reason.Text);
                DialogResult = true;
            }
            catch (BusinessException ex) { error.Text = ex.Message; password.Clear(); password.Focus(); }
        }, false, "ConfirmInvoiceDeletion");
        // Cancel only closes the dialog, leaving DialogResult unset.
        panel.Children.Add(Ui.Row(confirm, Ui.Button("إلغاء", Close, true, "CancelInvoiceDeletion")));
        Content = Ui.Scroll(panel);
        Loaded += (_, _) => reason.Focus();
        // Clearing the password on Closed drops what was entered, however the dialog ends.
        Closed += (_, _) => password.Clear();
    }
}
