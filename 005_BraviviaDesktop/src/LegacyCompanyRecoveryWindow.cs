/*
 * Offers recovery for a company database that can't be used for sales and accounting until it
 * becomes a registered company. Admins and accountants can export a snapshot of it. Only admins
 * can also run the database wizard in hybrid mode to connect a registered company. When the
 * connection succeeds, the window exposes the wizard's profile path through ConnectedProfilePath
 * and closes with a true dialog result. The caller should read the path after ShowDialog returns
 * true.
 */
using Bravivia.Core;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using Bravivia.Infrastructure;

namespace Bravivia.Desktop;

internal sealed class LegacyCompanyRecoveryWindow : Window
{
    /// <summary>
    /// Stays null unless the wizard finished with a profile path.
    /// </summary>
    internal string? ConnectedProfilePath { get; private set; }

    internal LegacyCompanyRecoveryWindow(Window owner, Store store)
    {
        // A missing user gives a null role and is refused like any other role, before any window
        // state is set.
        string? role = store.User?.Role;
        if (role != "admin" && role != "accountant")
            throw new BusinessException(L.IsEnglish ? "Ask your administrator to connect this company. Its data is preserved." : "اطلب من مدير الشركة ربطها بالخدمة. بياناتها محفوظة.");
        Owner = owner; Style = (Style)Application.Current.FindResource(typeof(Window));
        Title = L.IsEnglish ? "Existing company — recovery" : "شركة حالية — الاستعادة";
        Width = 640; Height = 460; MinWidth = 420; MinHeight = 360; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(Ui.Text(L.IsEnglish ? "Your company data is preserved" : "بيانات شركتك محفوظة", 25, true));
        panel.Children.Add(Ui.RawText(store.Company + " · " + store.Currency, 17, true));
        panel.Children.Add(Ui.Text(L.IsEnglish ? "Sales and accounting require a registered company with an active trial or subscription. This existing database is available here for recovery and migration; it has not been deleted or replaced." : "يتطلب البيع والمحاسبة شركة مسجلة ضمن تجربة أو اشتراك ساري. تبقى قاعدة البيانات الحالية متاحة للاستعادة والنقل، ولم تُحذف أو تُستبدل.", 15, false));
        panel.Children.Add(Ui.Text(L.IsEnglish ? "Export a verified snapshot for an administrator to import into the registered company. Connecting below opens the cloud company's separate local replica; it does not automatically merge this database." : "صدّر لقطة موثقة ليتمكن المدير من استيرادها إلى الشركة المسجلة. الربط أدناه يفتح نسخة محلية مستقلة من الشركة السحابية، ولا يدمج هذه القاعدة تلقائيًا.", 14, false));
        var status = Ui.Text("", 13, false);
        panel.Children.Add(Ui.Button(L.IsEnglish ? "Export recovery snapshot" : "تصدير لقطة للاستعادة", () =>
        {
            // The default file name carries the local time to the second, so exports made in
            // different seconds get different names. Overwriting an existing file asks for
            // confirmation.
            var save = new SaveFileDialog { Filter = "Bravivia snapshot (*.snapshot)|*.snapshot", FileName = "bravivia-recovery-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".snapshot", OverwritePrompt = true };
            if (save.ShowDialog(this) != true) return;
            // Failures while writing the snapshot are not handled here. The status text changes
            // only after Snapshot returns.
            store.Snapshot(save.FileName);
            status.Text = L.IsEnglish ? "Recovery snapshot saved. The original company and pending work remain unchanged." : "حُفظت لقطة الاستعادة. بقيت الشركة الأصلية والعمل المعلّق كما هما.";
        }, primary:true, automationId:"ExportLegacyRecovery"));
        // The null-forgiving access holds because the role check above refused a missing user.
        // Accountants get the export option only.
        if (store.User!.Role == "admin") panel.Children.Add(Ui.Button(L.IsEnglish ? "Connect registered company" : "ربط شركة مسجلة", () =>
        {
            var wizard = new DatabaseWizard(this, store, DatabaseMode.Hybrid);
            // Setting DialogResult closes the window, which WPF allows only when the window was
            // opened with ShowDialog.
            if (wizard.ShowDialog() == true && wizard.ProfilePath != null) { ConnectedProfilePath = wizard.ProfilePath; DialogResult = true; }
        }, primary:false, automationId:"ConnectLegacyCompany"));
        panel.Children.Add(status);
        panel.Children.Add(Ui.Button("إغلاق", Close, primary:true, automationId:"CloseLegacyRecovery"));
        // Scrolling keeps every control reachable at the minimum window size.
        Content = Ui.Scroll(panel);
    }
}
