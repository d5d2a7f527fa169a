/*
 * Helper objects for MainWindow that each hold one screen's controls and state and turn its events
 * into calls back on the window. They share state by writing the window's fields (invoice kind,
 * date range, search text, cart, category) and then asking it to rebuild, with owner.Invoices() or
 * owner.Pos(), so the rebuilt page reads the new values. Layout handlers switch between compact
 * and wide sizes using width and height thresholds. The POS refresh captures selection, scroll
 * offsets, column layout, sort order and focus before rebuilding, then restores them once the new
 * tree is laid out.
 */
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Net.Http;
using System.Printing;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using Bravivia.Core;
using ZXing;
using ZXing.Common;

namespace Bravivia.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class ProductFormScope
    {
        /// <summary>
        /// Syncs the form with the chosen kind. Every kind sets the reference cost field,
        /// non-recipe kinds hide the recipe tab, and the recipe kind creates the editor on first
        /// use and then shows its tab.
        /// </summary>
        internal void ApplyKind()
        {
            // Reference cost can be edited only for the "stock" and "raw" kinds; every other kind
            // disables it.
            form.FieldControl("referenceCost").IsEnabled = form.Get("kind") == "stock" || form.Get("kind") == "raw";
            // If the hidden recipe tab was the selected one, selection moves to the first tab so
            // the form doesn't stay on a collapsed tab.
            if (form.Get("kind") != "recipe")
            {
                if (recipeTab != null)
                {
                    recipeTab.Visibility = Visibility.Collapsed;
                    if (recipeTab.IsSelected)
                    {
                        ((TabControl)recipeTab.Parent).SelectedIndex = 0;
                    }
                }
                return;
            }
            // The editor is built once per scope; later switches back to "recipe" only make the
            // existing tab visible again, so edits made in it are kept.
            if (recipeEditor == null)
            {
                // A new product starts with no parts. Stored quantities are divided by 1000 and
                // then by UnitFactor, with a factor of 0 treated as 1: Quantity 2500 with factor 2
                // gives 1.25, and with factor 0 gives 2.5. An empty EnteredUnit falls back to
                // Unit.
                List<RecipePart> initialParts = product == null ? new List<RecipePart>() : owner._store.Recipe(product.Id).Select((RecipeIngredient component) => new RecipePart(component.Id, component.Quantity / 1000m / (component.UnitFactor == 0 ? 1 : component.UnitFactor), component.EnteredUnit.Length == 0 ? component.Unit : component.EnteredUnit)).ToList();
                recipeEditor = new RecipeComposer(owner._store, initialParts) { MinHeight = 430 };
                recipeTab = form.AddTab("الوصفة والمكونات", new PageViewport(recipeEditor));
                AutomationProperties.SetAutomationId(recipeTab, "RecipeTab");
                // SelectedEvent is a routed event, so selections inside the tab's content also
                // reach this handler. The OriginalSource check limits focusing to the tab itself
                // being selected. BeginInvoke at Input priority lets the tab content appear before
                // the search box takes focus.
                recipeTab.AddHandler(Selector.SelectedEvent, new RoutedEventHandler((object _, RoutedEventArgs e) =>
                {
                    if (e.OriginalSource == recipeTab)
                        form.Dispatcher.BeginInvoke(recipeEditor.FocusSearch, DispatcherPriority.Input);
                }));
                // The form is enlarged and switched to manual sizing only when the editor is first
                // created; later toggles keep whatever size the user has.
                form.Width = 780;
                form.Height = 720;
                form.SizeToContent = SizeToContent.Manual;
            }
            recipeTab.Visibility = Visibility.Visible;
        }

        internal void SuggestBarcode()
        {
            // A confirmation is asked only when the box already holds text. Declining leaves that
            // barcode untouched.
            if (barcodeBox.Text.Length > 0 && !Ui.Confirm(L.IsEnglish ? "Replace the entered barcode? Existing printed labels keep their old code." : "استبدال الباركود المدخل؟ تبقى الملصقات المطبوعة برمزها القديم."))
            {
                return;
            }
            // Selecting the suggested code after filling it in lets the user replace it just by
            // typing.
            barcodeBox.Text = owner._store.SuggestProductBarcode();
            barcodeBox.Focus();
            barcodeBox.SelectAll();
        }

        internal void OnVisibilityChosen(object sender, RoutedEventArgs e)
        {
            // Once set, this flag is never cleared here, so later kind changes stop overriding the
            // user's visibility choice.
            visibilityChosen = true;
        }

        internal void OnKindChanged(object sender, SelectionChangedEventArgs e)
        {
            // The POS visibility default applies only to a new product whose visibility the user
            // hasn't touched: it is checked for every kind except "raw". Editing an existing
            // product never changes it.
            if (product == null && !visibilityChosen)
            {
                showInPos.IsChecked = form.Get("kind") != "raw";
            }
            ApplyKind();
        }
    }

    private sealed class InvoicesScope
    {
        public DockPanel dock;

        public DatePicker from;

        public DatePicker to;

        public MainWindow owner;

        public TextBox fromClock;

        public TextBox toClock;

        public DataGrid grid;

        public DataTable table;

        public TextBox search;

        /// <summary>
        /// Null until the first FitActions call, so the first call always applies a layout instead
        /// of matching a stored state.
        /// </summary>
        public bool? compactActions;

        /// <summary>
        /// Each entry is a button, its full label and its short label. The full label is always
        /// kept as the tooltip and automation name, even when the short one is displayed.
        /// </summary>
        public List<(Button, string, string)> actionLabels;

        public WrapPanel toolbar;

        public InvoicesScope()
        {
        }

        internal void FitDatePickers()
        {
            // Compact when either dimension is below its threshold. For example, a 900×580 dock is
            // compact because of its height alone.
            bool compact = dock.ActualWidth < 850 || dock.ActualHeight < 600;
            foreach (var picker in new[] { from, to })
            {
                picker.MinWidth = (compact ? 136 : 180);
                picker.Width = (compact ? 136 : 180);
            }
        }

        internal void OnDockSizeChanged(object sender, SizeChangedEventArgs e)
        {
            FitDatePickers();
        }

        internal void ShowSales()
        {
            owner._invoiceKind = "sale";
            owner.Invoices();
        }

        internal void ShowPurchases()
        {
            owner._invoiceKind = "purchase";
            owner.Invoices();
        }

        internal void ApplyDateRange()
        {
            // A picker with no date falls back to today, so an empty range means today to today.
            DateTime fromDate = from.SelectedDate ?? DateTime.Today;
            DateTime toDate = to.SelectedDate ?? DateTime.Today;
            InvoiceFilters.LocalBounds(fromDate, toDate, fromClock.Text, toClock.Text, TimeZoneInfo.Local);
            // Only the dates are compared here, so equal dates pass whatever the clock texts are.
            // The owner's fields are written only after this check, so a rejected range leaves the
            // previous filter in place.
            if (fromDate > toDate)
            {
                throw new BusinessException("تاريخ النهاية يجب ألا يسبق البداية.");
            }
            owner._invoiceFrom = fromDate;
            owner._invoiceTo = toDate;
            owner._invoiceFromTime = fromClock.Text;
            owner._invoiceToTime = toClock.Text;
            owner.Invoices();
        }

        internal void OpenReceipt()
        {
            ReceiptWindow.Show(owner, owner._store, Ui.Selected(grid, "الرقم"));
        }

        internal void ShowItems()
        {
            owner.InvoiceItems(owner._invoiceKind);
        }

        internal void ShowProfit()
        {
            owner.InvoiceProfitWindow(Ui.Selected(grid, "الرقم")).ShowDialog();
        }

        internal void PayInvoice()
        {
            // The document is reloaded from the store so the outstanding amount is current rather
            // than the value shown in the grid.
            long id = Ui.Selected(grid, "الرقم");
            Document document = owner._store.GetDocument(id);
            if (document.Outstanding <= 0)
            {
                throw new BusinessException("الفاتورة مسددة.");
            }
            // The dialog is offered exactly the outstanding amount. Its callback records the
            // payments against the id captured before the dialog opened and then rebuilds the
            // invoice list; the callback's second argument is not used.
            new PaymentWindow(owner, owner._store, document.Outstanding, "تسديد " + document.Number, null, delegate(IReadOnlyList<Payment> payments, long? _)
            {
                owner._store.PayDocument(id, payments);
                owner.Invoices();
            }, null).ShowDialog();
        }

        internal void ReturnInvoice()
        {
            owner.ReturnDialog(Ui.Selected(grid, "الرقم"));
        }

        internal void DeleteInvoice()
        {
            owner.DeleteInvoiceDialog(Ui.Selected(grid, "الرقم"));
        }

        internal void ToggleDeleted()
        {
            // Flips the owner's deleted-invoices flag; the rebuild reads the new value.
            owner._deletedInvoices = !owner._deletedInvoices;
            owner.Invoices();
        }

        internal void Export()
        {
            Ui.Export(grid, "الفواتير");
        }

        internal void OpenSelectedReceipt()
        {
            ReceiptWindow.Show(owner, owner._store, Ui.Selected(grid, "الرقم"));
        }

        internal void ApplySearch()
        {
            // Rows are matched in C# with InvoiceFilters.Matches, because a DataView row filter
            // can't call that method. The matching ids are then rebuilt into a filter expression.
            // Invariant culture keeps the ids as plain digits, and the cast requires the id column
            // to hold long values.
            List<string> source = table.Rows.Cast<DataRow>().Where((DataRow r) => InvoiceFilters.Matches(r, owner._invoiceSearch)).Select((DataRow r) => ((long)r["الرقم"]).ToString(CultureInfo.InvariantCulture)).ToList();
            // A blank search adds no filter. A search with no matches uses "1 = 0", which hides
            // every row, because an empty IN list would be an invalid expression. If ids 12 and 15
            // match, the filter becomes the column IN (12,15).
            string extraFilter = (string.IsNullOrWhiteSpace(owner._invoiceSearch) ? "" : ((source.Count == 0) ? "1 = 0" : ("[الرقم] IN (" + string.Join(",", source) + ")")));
            TableSearch.Apply(grid, table.DefaultView, extraFilter);
        }

        internal void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            // The text is stored on the window so a rebuilt invoice page can reapply the same
            // search.
            owner._invoiceSearch = search.Text;
            ApplySearch();
        }

        internal bool HasSelection(Button button)
        {
            // Returns true whenever the grid has a selected row.
            return grid.SelectedItem != null;
        }

        internal void FitActions()
        {
            bool compact = dock.ActualWidth < 850 || dock.ActualHeight < 600;
            // When the compact state hasn't changed, the method exits early. Without this, the
            // wide branch would insert the search box into the dock again while it is already a
            // child there, and WPF throws when an element is added to a second parent.
            if (compactActions == compact)
            {
                return;
            }
            compactActions = compact;
            foreach (var actionLabel in actionLabels)
            {
                actionLabel.Item1.Content = (compact ? actionLabel.Item3 : actionLabel.Item2);
                actionLabel.Item1.ToolTip = actionLabel.Item2;
                AutomationProperties.SetName(actionLabel.Item1, actionLabel.Item2);
            }
            // The date pickers, clock boxes and search box get the same heights as the toolbar
            // controls. NaN height means automatic sizing in wide mode.
            foreach (Control item in toolbar.Children.OfType<Control>().Concat(new Control[5] { from, to, fromClock, toClock, search }))
            {
                item.MinHeight = (compact ? 32 : 43);
                item.Height = (compact ? 34 : double.NaN);
                if (item is Button button)
                {
                    button.Padding = (compact ? new Thickness(8.0, 3.0, 8.0, 3.0) : new Thickness(14.0, 8.0, 14.0, 8.0));
                    button.Margin = new Thickness(compact ? 2 : 4);
                }
            }
            // Compact mode moves the search box into the toolbar at a fixed width of 160. Wide
            // mode moves it back to position 1 of the dock's children with automatic width.
            if (compact)
            {
                dock.Children.Remove(search);
                search.Width = 160;
                search.Margin = new Thickness(3);
                toolbar.Children.Add(search);
                return;
            }
            toolbar.Children.Remove(search);
            search.Width = double.NaN;
            search.Margin = new Thickness(6);
            dock.Children.Insert(1, search);
        }

        internal void OnToolbarSizeChanged(object sender, SizeChangedEventArgs e)
        {
            FitActions();
        }
    }

    private sealed class PaletteGroupScope
    {
        public bool multi;

        public MainWindow owner;

        public PaletteGroupScope()
        {
        }

        internal bool Matches(Palette t)
        {
            // A palette belongs to this group when its Multi flag equals the group's flag.
            return t.Multi == multi;
        }
    }

    private sealed class PaletteScope
    {
        public Palette palette;

        public PaletteGroupScope group;

        public PaletteScope()
        {
        }

        internal void ApplyPalette()
        {
            // The theme is saved through the store, applied right away, and then the appearance
            // settings section is reopened so that page is rebuilt under the new theme.
            group.owner._store.SetTheme(palette.Id);
            Themes.Apply(palette.Id);
            group.owner.OpenSettingsSection("appearance");
        }
    }

    private sealed class PosScope
    {
        public string currency;

        public MainWindow owner;

        public Dictionary<string, long> barcodes;

        public CatalogBrowser browser;

        public ScanNotice scanNotice;

        public TextBox barcodeInput;

        public Grid root;

        public StackPanel heading;

        public Button pay;

        public DockPanel cart;

        public Button recalled;

        public StackPanel tools;

        public PosScope()
        {
        }

        internal CatalogItem ToCatalogItem(CatalogProduct e)
        {
            // Both the primary and the secondary price strings are formatted from the same Price
            // in the POS currency.
            return new CatalogItem(e.Product.Id, e.Product.Name, e.Product.Category, e.Barcodes, Ui.Amount(e.Price, currency), Ui.SecondaryAmount(e.Price, currency), e.Product.CanSell);
        }

        internal void SetCategory(string c)
        {
            // The chosen category is kept on the window rather than in the browser.
            owner._category = c;
        }

        internal void SetSearch(string s)
        {
            owner._posSearch = s;
        }

        internal void AddProduct(long id)
        {
            owner.AddCart(id, false);
        }

        internal void OnBarcodeKeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter pressed in a TextBox is handled; every other key passes through
            // unchanged.
            if (e.Key != Key.Return || !(sender is TextBox input))
            {
                return;
            }
            // Enter is marked handled even when the input is blank or the key is repeating, so
            // other handlers never act on it.
            e.Handled = true;
            // Repeated Enter from a held key is ignored so one press adds at most one item.
            if (e.IsRepeat || string.IsNullOrWhiteSpace(input.Text))
            {
                return;
            }
            // Lookup uses the trimmed text as an exact dictionary key. An unknown code resets the
            // catalog to all products, clears the box and shows the missing notice.
            if (!barcodes.TryGetValue(input.Text.Trim(), out long value))
            {
                browser.ResetToAll();
                input.Clear();
                scanNotice.ShowMissing();
                input.Focus();
                return;
            }
            // Clearing the box and dismissing the notice come after AddCart, so they are skipped
            // when AddCart throws.
            Ui.Try(delegate
            {
                owner.AddCart(value, false);
                scanNotice.Dismiss();
                input.Clear();
                input.Focus();
            });
        }

        internal void ClearCart()
        {
            // Nothing happens for an empty cart or when the user declines the prompt.
            if (owner._cart.Count > 0 && Ui.Confirm("مسح السلة الحالية؟"))
            {
                owner._cart.Clear();
                owner._heldId = null;
                owner._discount = 0;
                owner._flatDiscount = 0L;
                // A fresh request key (32 hex digits, "N" format) is created together with
                // clearing the held id and both discounts, so the next sale doesn't carry the old
                // key.
                owner._requestKey = Guid.NewGuid().ToString("N");
                owner.RefreshCart();
                barcodeInput.Focus();
            }
        }

        internal void OpenShift()
        {
            owner.OpenShiftDialog();
            // The POS page is rebuilt after the dialog so it reflects the shift state the dialog
            // may have changed.
            owner.Pos();
        }

        internal void Increase()
        {
            owner.ChangeQuantity(1);
        }

        internal void Decrease()
        {
            owner.ChangeQuantity(-1);
        }

        /// <summary>
        /// Makes the same ChangeQuantity(1) call as Increase; DecreaseByKey likewise matches
        /// Decrease.
        /// </summary>
        internal void IncreaseByKey()
        {
            owner.ChangeQuantity(1);
        }

        internal void DecreaseByKey()
        {
            owner.ChangeQuantity(-1);
        }

        internal void OnRootSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Two thresholds apply. The root is compact below 1100 wide or 600 tall, and the cart
            // is narrow below 560 wide. A 1200×700 root with a 500-wide cart is therefore not
            // compact but still narrow.
            bool compact = root.ActualWidth < 1100 || root.ActualHeight < 600;
            owner._cartSummary.Visibility = (compact ? Visibility.Collapsed : Visibility.Visible);
            heading.Children[1].Visibility = (compact ? Visibility.Collapsed : Visibility.Visible);
            // The heading tooltip is reset from the current shift on every resize.
            heading.ToolTip = (owner._store.CurrentShift.HasValue ? "الصندوق مفتوح • الأسعار قبل الضريبة" : "افتح الصندوق لبدء البيع");
            owner._cartTotal.FontSize = (compact ? 24 : 29);
            pay.Height = (compact ? 48 : 59);
            pay.FontSize = (compact ? 17 : 20);
            ((FrameworkElement)heading.Children[0]).Margin = (compact ? new Thickness(4.0, 0.0, 4.0, 0.0) : new Thickness(4.0));
            owner._cartTotal.Margin = (compact ? new Thickness(4.0, 1.0, 4.0, 1.0) : new Thickness(4.0));
            owner._cartSecondary.Margin = (compact ? new Thickness(4.0, 0.0, 4.0, 0.0) : new Thickness(4.0));
            bool narrowCart = cart.ActualWidth < 560;
            recalled.Content = (narrowCart ? "معلقة" : "الطلبات المعلقة");
            foreach (Button item in tools.Children.OfType<Button>())
            {
                item.Width = (narrowCart ? 42 : double.NaN);
                item.MinWidth = (narrowCart ? 42 : 44);
                item.Padding = (narrowCart ? new Thickness(3.0) : new Thickness(10.0, 4.0, 10.0, 4.0));
                item.Margin = (narrowCart ? new Thickness(1.0, 0.0, 1.0, 0.0) : new Thickness(3.0, 0.0, 3.0, 0.0));
                item.FontSize = (narrowCart ? 13 : 14);
            }
        }

        internal TextBox BarcodeInput()
        {
            // Reads the window's current input field, not this scope's barcodeInput reference.
            return owner._posBarcodeInput;
        }

        internal void FocusBarcode(object sender, RoutedEventArgs e)
        {
            barcodeInput.Focus();
        }
    }

    private sealed class PosRefreshScope
    {
        public MainWindow owner;

        public PosLayoutWindow editor;

        public PosRefreshScope()
        {
        }

        internal T FindById<T>(string id) where T : DependencyObject
        {
            // Returns the first matching descendant of the page content, or null when none has
            // that automation id.
            return MainWindow.Descendants(owner._content).OfType<T>().FirstOrDefault((T element) => AutomationProperties.GetAutomationId(element) == id);
        }

        internal void RefreshPos()
        {
            // Delegate equality compares target and method, so this does nothing unless the
            // window's current refresh action is Pos on this same window.
            if (owner._refresh != new Action(owner.Pos))
            {
                return;
            }
            // Everything the rebuild would lose is captured first: the selected row's id, keyboard
            // focus, typed barcode, scroll offsets, column layout and sort descriptions.
            long? id = (owner._cartGrid?.SelectedItem as CartRow)?.Id;
            IInputElement focused = Keyboard.FocusedElement;
            string posBarcodeText = owner._posBarcodeInput?.Text ?? "";
            double productOffset = this.FindById<ScrollViewer>("ProductScroll")?.VerticalOffset ?? 0.0;
            double categoryOffset = this.FindById<ScrollViewer>("CategoryScroll")?.HorizontalOffset ?? 0.0;
            double pageOffset = (owner._content.Content as PageViewport)?.VerticalOffset ?? 0.0;
            ScrollViewer cartScroller = ((owner._cartGrid == null) ? null : MainWindow.Descendants(owner._cartGrid).OfType<ScrollViewer>().FirstOrDefault());
            double cartVertical = cartScroller?.VerticalOffset ?? 0.0;
            double cartHorizontal = cartScroller?.HorizontalOffset ?? 0.0;
            // Columns are later found again by SortMemberPath. If several columns share a path,
            // their saved settings all go to the first match.
            var saved = owner._cartGrid?.Columns.Select((DataGridColumn column) => (order: column.SortMemberPath, display: column.DisplayIndex, width: column.Width, direction: column.SortDirection)).ToArray();
            ICollectionView defaultView = CollectionViewSource.GetDefaultView(owner._cartRows);
            SortDescription[] sorts = defaultView.SortDescriptions.ToArray();
            owner.Pos();
            if (owner._posBarcodeInput != null)
            {
                owner._posBarcodeInput.Text = posBarcodeText;
            }
            // Sorts are reapplied only when they differ. DeferRefresh makes the view re-sort once
            // instead of once per added description.
            if (!defaultView.SortDescriptions.SequenceEqual(sorts))
            {
                using (defaultView.DeferRefresh())
                {
                    defaultView.SortDescriptions.Clear();
                    foreach (SortDescription description in sorts)
                    {
                        defaultView.SortDescriptions.Add(description);
                    }
                }
            }
            if (owner._cartGrid != null && saved != null)
            {
                // Restoring in ascending display order keeps each DisplayIndex assignment from
                // shifting columns that were already placed.
                foreach (var old in saved.OrderBy(column => column.display))
                {
                    DataGridColumn dataGridColumn = owner._cartGrid.Columns.FirstOrDefault((DataGridColumn column) => column.SortMemberPath == old.order);
                    if (dataGridColumn != null)
                    {
                        dataGridColumn.DisplayIndex = old.display;
                        dataGridColumn.Width = old.width;
                        dataGridColumn.SortDirection = old.direction;
                    }
                }
            }
            // The rebuild creates new row objects, so the selection is found again by id. Focus is
            // not moved so it isn't taken from the barcode box.
            if (id.HasValue)
            {
                long selectedId = id.GetValueOrDefault();
                CartRow cartRow = owner._cartRows.FirstOrDefault((CartRow candidate) => candidate.Id == selectedId);
                if (cartRow != null)
                {
                    owner.SelectCartRow(cartRow, focus: false);
                }
            }
            // Scroll restore waits for Loaded priority so the new tree exists. It first checks
            // again that POS is still the current page, since the user may have navigated away in
            // the meantime.
            owner.Dispatcher.BeginInvoke(() =>
            {
                if (owner._refresh == new Action(owner.Pos))
                {
                    // Forces layout so ScrollableHeight and ScrollableWidth reflect the new
                    // content before they are used as limits.
                    owner.UpdateLayout();
                    ScrollViewer productScroll = this.FindById<ScrollViewer>("ProductScroll");
                    if (productScroll != null)
                    {
                        // Each offset is capped at the new scrollable range: a saved 800 with only
                        // 500 now scrollable restores to 500.
                        productScroll.ScrollToVerticalOffset(Math.Min(productOffset, productScroll.ScrollableHeight));
                    }
                    ScrollViewer categoryScroll = this.FindById<ScrollViewer>("CategoryScroll");
                    if (categoryScroll != null)
                    {
                        categoryScroll.ScrollToHorizontalOffset(Math.Min(categoryOffset, categoryScroll.ScrollableWidth));
                    }
                    PageViewport pageViewport = owner._content.Content as PageViewport;
                    if (pageViewport != null)
                    {
                        pageViewport.ScrollToVerticalOffset(Math.Min(pageOffset, pageViewport.ScrollableHeight));
                    }
                    if (owner._cartGrid != null)
                    {
                        ScrollViewer rebuiltCartScroller = MainWindow.Descendants(owner._cartGrid).OfType<ScrollViewer>().FirstOrDefault();
                        if (rebuiltCartScroller != null)
                        {
                            rebuiltCartScroller.ScrollToVerticalOffset(Math.Min(cartVertical, rebuiltCartScroller.ScrollableHeight));
                            rebuiltCartScroller.ScrollToHorizontalOffset(Math.Min(cartHorizontal, rebuiltCartScroller.ScrollableWidth));
                        }
                    }
                    // Focus is restored only when it was inside the layout editor and that window
                    // is still visible. Otherwise the focus set by the rebuild is kept.
                    if (editor?.IsVisible ?? false)
                    {
                        DependencyObject dependencyObject = focused as DependencyObject;
                        if (dependencyObject != null && Window.GetWindow(dependencyObject) == editor)
                        {
                            Keyboard.Focus(focused);
                        }
                    }
                }
            }, DispatcherPriority.Loaded);
        }
    }

    private sealed partial class BulkRemovalScope
    {
        public MainWindow owner;

        public HashSet<long> selected;

        public bool allProducts;

        public CheckBox acknowledge;

        /// <summary>
        /// An id array held separately from the mutable selected set.
        /// </summary>
        public long[] capturedIds;

        public ProductRemovalBatchInfo preview;

        public Window window;

        public Button confirm;
    }
}
