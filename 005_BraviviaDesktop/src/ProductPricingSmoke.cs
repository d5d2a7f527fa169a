/*
 * For Arabic and then English, builds a fresh USD store, logs in, and opens the main window
 * off-screen. It then runs two checks through the supplied callback. The first checks that the
 * product form saves a cost and three price tiers. The second checks that a purchase line form
 * keeps edited prices as a draft and that cancelling leaves the catalog alone. Each form is saved
 * as a PNG into the given folder. The language and display currency are reset when everything
 * finishes, even after a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Bravivia.Core;

namespace Bravivia.Desktop;

internal static class ProductPricingSmoke {
    /// <summary>
    /// Walks the visual tree depth-first with the root first, recursing once per child.
    /// </summary>
    private static IEnumerable<DependencyObject> Tree(DependencyObject root) {
        yield return root;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); ++i)
            foreach (var child in Tree(VisualTreeHelper.GetChild(root, i))) yield return child;
    }
    /// <summary>
    /// Single throws when no element of type T has the automation id, or when several do, so a
    /// missing or repeated id fails the check.
    /// </summary>
    private static T Find<T>(DependencyObject root, string id) where T : DependencyObject
        => Tree(root).OfType<T>().Single(c => AutomationProperties.GetAutomationId(c) == id);
    /// <summary>
    /// Shows the window modally far off-screen and runs the action once it has loaded and the
    /// dispatcher is idle, so layout has settled.
    /// </summary>
    private static void Drive(Window w, Action action) {
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.Left = -20000; w.Top = -20000; w.ShowInTaskbar = false;
        Exception error = null;
        // A failure closes the window so ShowDialog can return, and the exception is rethrown to
        // the caller on the next line.
        w.Loaded += (_, _) => w.Dispatcher.BeginInvoke(() => { try { w.UpdateLayout(); action(); } catch (Exception ex) { error = ex; w.Close(); } }, DispatcherPriority.ApplicationIdle);
        w.ShowDialog();
        if (error is not null) throw error;
    }
    private static void Render(Window w, string path) {
        w.UpdateLayout();
        // Truncates the window size to whole pixels at 96 DPI, so one pixel equals one
        // device-independent unit.
        var bitmap = new RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(w);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
    public static void Run(Action<string, Action> check, string folder) {
        // Kept so the outer finally can put the currency back after the checks force USD.
        var oldCurrency = Ui.DisplayCurrency;
        try {
            foreach (var language in new[] { "ar", "en" }) {
                L.SetLanguage(language, persist: false);
                Ui.DisplayCurrency = "USD";
                // The GUID makes each database new and empty, so the later Products().Single()
                // calls see only the product created here.
                using var store = Store.Create(Path.Combine(folder, "pricing-" + language + "-" + Guid.NewGuid() + ".db"),
                    "Pricing preview", "USD", "admin", "PricingSmoke123");
                store.Login("admin", "PricingSmoke123");
                var main = new MainWindow(store) {
                    WindowState = WindowState.Normal,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = -20000, Top = -20000, ShowInTaskbar = false };
                main.Show();
                try {
                    check("Product pricing form saves cost and all three tiers at compact size " + language, () => {
                        var f = main.ProductForm(null, "stock");
                        Drive(f, () => {
                            // Fixes the form at 640x480 with SizeToContent off, so it cannot grow
                            // to fit its fields.
                            f.Width = 640; f.Height = 480; f.SizeToContent = SizeToContent.Manual;
                            foreach (var (key, value) in new[] { ("name", "Pricing sample"), ("price", "10"),
                                ("referenceCost", "4"), ("wholesale", "8"), ("wholesale2", "7") })
                                ((TextBox)f.FieldControl(key)).Text = value;
                            // Scrolls the last tier field into view so it appears in the
                            // screenshot.
                            f.FieldControl("wholesale2").BringIntoView();
                            Render(f, Path.Combine(folder, "product-pricing-" + language + ".png"));
                            // Raises Click directly on the save button rather than simulating
                            // mouse input.
                            Find<Button>(f, "FormSave").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        });
                        var product = store.Products().Single();
                        // Typed amounts are expected back times 100: price 10 becomes 1000, cost 4
                        // becomes 400, and the tiers 8 and 7 become 800 and 700.
                        if (product.LastCost != 400 || store.ProductSellingPrices(product.Id) != new ProductSalePrices(product.Id, 1000, 800, 700))
                            throw new Exception("Product pricing fields not saved");
                    });
                    check("Purchase pricing remains staged and cancels safely " + language, () => {
                        var product = store.Products().Single();
                        main.Purchases();
                        main.AddPurchaseProduct(product.Id, true);
                        var form = main.PurchaseLineForm(product.Id);
                        Drive(form, () => {
                            form.Width = 500; form.Height = 480; form.SizeToContent = SizeToContent.Manual;
                            Find<TextBox>(form, "Field_retail").Text = "12";
                            Find<TextBox>(form, "Field_wholesale").Text = "9";
                            Find<TextBox>(form, "Field_wholesale2").Text = "8";
                            Find<TextBox>(form, "Field_wholesale2").BringIntoView();
                            Render(form, Path.Combine(folder, "purchase-pricing-" + language + ".png"));
                            Find<Button>(form, "FormSave").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        });
                        // The price is still 1000 from the product form after saving a retail
                        // price of 12, so saving the line must not have posted the change.
                        if (store.Product(product.Id).Price != 1000) throw new Exception("Draft edit changed catalog before posting");
                        // Reopening proves the form used draft state, not the catalog.
                        var again = main.PurchaseLineForm(product.Id);
                        Drive(again, () => {
                            // Reopening the line must show 12, which comes from the draft because
                            // the catalog still holds 10.
                            if (Money.Parse(Find<TextBox>(again, "Field_retail").Text) != 12) throw new Exception("Draft lost staged price");
                            // Types 99 and closes without saving. The check after the dialog then
                            // confirms the catalog price is still 1000.
                            Find<TextBox>(again, "Field_retail").Text = "99";
                            again.Close();
                        });
                        if (store.Product(product.Id).Price != 1000) throw new Exception("Cancel changed catalog");
                    });
                } finally { main.FinishSmoke(); }
            }
        } finally { L.SetLanguage("ar", persist: false); Ui.DisplayCurrency = oldCurrency; }
    }
}
