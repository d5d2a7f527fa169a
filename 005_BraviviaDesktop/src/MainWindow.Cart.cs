using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Bravivia.Core;

namespace Bravivia.Desktop;

public sealed partial class MainWindow : Window
{
    void SelectCartRow(CartRow row, bool focus = true)
    {
        var grid = _cartGrid;
        if (grid is null) return;
        grid.SelectedItem = row;
        grid.CurrentCell = new DataGridCellInfo(row, grid.Columns[0]);
        if (focus) grid.Focus();
        grid.ScrollIntoView(row);
        // Selection and scrolling are repeated at Loaded priority because rows may not be
        // generated yet when the row was just added; the guard skips the work if the grid was
        // replaced or the selection moved in the meantime.
        grid.Dispatcher.BeginInvoke(() =>
        {
            if (ReferenceEquals(_cartGrid, grid) && ReferenceEquals(grid.SelectedItem, row))
            {
                grid.ScrollIntoView(row, grid.Columns[0]);
                // Focus is reclaimed only if it is still inside the grid, so a control the user
                // moved to in between keeps it.
                if (focus && grid.IsKeyboardFocusWithin) grid.Focus();
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    void RemoveCartRow()
    {
        var grid = _cartGrid!; var id = Ui.Selected(grid);
        var index = grid.SelectedIndex;
        // Index and focus are read before removal because RefreshCart rebuilds the rows and the
        // selection is lost.
        var hadFocus = grid.IsKeyboardFocusWithin;
        if (_cart.RemoveAll(l => l.ProductId == id) == 0) return;
        RefreshCart(); TrashSound.Play();
        if (grid.Items.Count > 0)
        {
            // The row at the old index is reselected, clamped to the last row; removing the last
            // of three rows (index 2) selects index 1.
            SelectCartRow((CartRow)grid.Items[Math.Min(index, grid.Items.Count - 1)], hadFocus);
        }
        else
        {
            grid.CurrentCell = default;
            var scanner = _posBarcodeInput;
            scanner?.Focus();
            // When the cart empties, focus goes to the barcode input, and again after layout, in
            // case the grid's refresh took focus back; it is skipped if the cart gained rows by
            // then.
            grid.Dispatcher.BeginInvoke(() =>
            {
                if (ReferenceEquals(_cartGrid, grid) &&
                    ReferenceEquals(_posBarcodeInput, scanner) &&
                    grid.Items.Count == 0)
                    scanner?.Focus();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    void ChangeQuantity(int change)
    {
        var id = Ui.Selected(_cartGrid!);
        var index = _cart.FindIndex(l => l.ProductId == id);
        var next = _cart[index].Quantity + change;
        // Decreasing to zero or below removes the line rather than storing a non-positive
        // quantity.
        if (next <= 0) { RemoveCartRow(); return; }
        var product = _store.Product(id, _warehouseId);
        // The base-quantity call runs before the stock check so a quantity that cannot be
        // expressed in the line's unit fails first.
        _store.BaseQuantity(id, next, _cart[index].Unit);
        if (product.Kind != "service" && !_store.AllowNegativeStock && next > CartAvailability(product, _cart[index])) throw new BusinessException("المخزون لا يكفي.");
        _cart[index] = _cart[index] with { Quantity = next }; RefreshCart();
    }

    void EditCartQuantity()
    {
        var id = Ui.Selected(_cartGrid!);
        var index = _cart.FindIndex(l => l.ProductId == id);
        var dialog = new KeypadWindow(this, "الكمية — " + _cart[index].Unit, _cart[index].Quantity);
        if (!dialog.ShowDialog().GetValueOrDefault()) return;
        _store.BaseQuantity(id, dialog.Value, _cart[index].Unit);
        var product = _store.Product(id, _warehouseId);
        if (product.Kind == "recipe" && decimal.Truncate(dialog.Value) != dialog.Value) throw new BusinessException("الصنف المحضّر يُباع بوحدات كاملة.");
        if (product.Kind != "service" && !_store.AllowNegativeStock && dialog.Value > CartAvailability(product, _cart[index])) throw new BusinessException("المخزون لا يكفي.");
        _cart[index] = _cart[index] with { Quantity = dialog.Value }; RefreshCart();
    }

    void RefreshCart()
    {
        UpdateCatalogLocks();
        if (_cartGrid is null || _cartTotal is null) return;
        // Rows are updated in place rather than rebuilt so the grid keeps its selection; only rows
        // whose product left the cart are removed.
        foreach (var stale in _cartRows.Where(r => _cart.All(l => l.ProductId != r.Id)).ToList()) _cartRows.Remove(stale);
        var quote = _store.QuoteDetails(_cart, _discount, _flatDiscount);
        foreach (var line in quote.Rows)
        {
            var row = _cartRows.FirstOrDefault(r => r.Id == line.ProductId);
            if (row is null) _cartRows.Add(row = new(line.ProductId));
            row.Update(line.Name, line.Quantity, Ui.ViewInput(line.Price, _baseCurrency), Ui.ViewInput(line.DisplayTotal, _baseCurrency), "", "");
        }
        _cartTotal.Text = Ui.Amount(quote.Total, _baseCurrency);
        // The discount is shown as an amount when a flat discount is set, otherwise as a
        // percentage from basis points; 1250 shows as 12.5%.
        _cartTotal.ToolTip = L.T("الصافي: ") + Ui.Amount(quote.Net, _baseCurrency) + " • الضريبة: " + Ui.Amount(quote.Tax, _baseCurrency) + " • الخصم: " + (_flatDiscount > 0 ? Ui.Amount(_flatDiscount, _baseCurrency) : ((decimal)_discount / 100).ToString() + "%");
        if (_cartSummary is not null)
            _cartSummary.Text = (string)_cartTotal.ToolTip;
        if (_cartSecondary is not null)
        {
            _cartSecondary.Text = Ui.SecondaryAmount(quote.Total, _baseCurrency);
            _cartSecondary.Visibility = Ui.SecondaryFor(_baseCurrency) is null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    void EditCartPrice()
    {
        var id = Ui.Selected(_cartGrid!); var index = _cart.FindIndex(l => l.ProductId == id);
        _store.Product(id, null);
        var currency = Ui.ViewCurrency(_baseCurrency);
        var dialog = new KeypadWindow(this, "سعر البيع — " + currency, Ui.Exchange(Money.Major(_cart[index].Price ?? _store.SellingPrice(id, _cart[index].Unit, _cart[index].PriceListId), _baseCurrency), _baseCurrency, currency));
        if (!dialog.ShowDialog().GetValueOrDefault()) return;
        var inBase = Ui.ToBase(dialog.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), currency, _baseCurrency);
        _cart[index] = _cart[index] with { Price = inBase }; RefreshCart();
    }

    void Discount()
    {
        var permission = _store.SaleDiscountAccess();
        var options = new List<Choice>();
        // A mode stays offered while a discount of that kind is already applied, even if the
        // user's permission no longer allows it, so it can still be changed or cleared.
        if (permission.MaximumBps > 0 || _discount > 0) options.Add(new("percent", "نسبة مئوية %"));
        if (permission.MaximumAmount > 0 || _flatDiscount > 0) options.Add(new("amount", L.T("مبلغ ثابت") + " (" + _store.Currency + ")"));
        if (options.Count == 0) throw new BusinessException("هذا الخصم غير مسموح لحسابك أو انتهت مدة العرض.");
        var form = new FormWindow("الخصم", [
            new("mode", "نوع الخصم", _flatDiscount > 0 ? "amount" : options[0].Value, options),
            new("value", "قيمة الخصم — صفر لإلغاء الخصم", (_flatDiscount > 0 ? Money.Major(_flatDiscount,_store.Currency):(decimal)_discount/100).ToString(System.Globalization.CultureInfo.InvariantCulture), null, false, false, false, false, true)],
            f =>
            {
                var flat = f.Get("mode") == "amount"; var selected = f.Number("value");
                if (!flat && (selected > 100 || decimal.Round(selected, 2) != selected)) throw new BusinessException("الخصم بين 0 و100 وبمنزلتين عشريتين.");
                // Percent is stored in basis points; 12.5 becomes 1250. Rounding to two places
                // above guarantees the cast loses nothing.
                var percent = flat ? 0 : (int)(selected * 100);
                var amount = flat ? f.Amount("value", _store.Currency) : 0;
                // Permission is checked and a quote computed before any field changes, so a
                // rejected or failing discount leaves the cart's discount untouched.
                _store.RequireSaleDiscount(percent, amount);
                _store.QuoteDetails(_cart, percent, amount);
                _discount = percent;
                _flatDiscount = amount;
                RefreshCart();
            }, this, "حفظ", _store.User?.Role == "admin" ? null : (permission.Exact ? L.T("القيمة المحددة") : L.T("الحد الأقصى")) + ": " + (permission.MaximumAmount > 0 ? Ui.Amount(permission.MaximumAmount, _store.Currency) : ((decimal)permission.MaximumBps/100).ToString() + "%"));
        form.ShowDialog();
    }

    void HoldCart()
    {
        if (_cart.Count == 0) throw new BusinessException("السلة فارغة.");
        // A cart with a discount, or one that was recalled from a held order, cannot be held
        // again; the recalled order stays stored under its id until sold or deleted.
        if (_discount != 0 || _flatDiscount != 0 || _heldId is not null) throw new BusinessException("ألغِ الخصم قبل التعليق. الطلب المستعاد يبقى محفوظًا حتى البيع أو الحذف من قائمة الطلبات.");
        var form = new FormWindow("تعليق الطلب", [new Field("name", "اسم الطلب", "طلب " + DateTime.Now.ToString("HH:mm"))],
            f => { _store.Hold(f.Get("name"), _cart, _warehouseId); _cart.Clear(); _requestKey = Guid.NewGuid().ToString("N"); RefreshCart(); }, this, "تعليق");
        form.ShowDialog();
    }

    void RecallCart() => HeldSalesWindow().ShowDialog();
    internal Window HeldSalesWindow()
        {
            var window = new Window { Owner = this, Title = L.T("الطلبات المعلقة"), Width = 650, Height = 450, WindowStartupLocation=WindowStartupLocation.CenterOwner };
            var panel = new DockPanel { Margin = new Thickness(15) };
            var grid = Ui.Grid(_store.HeldSales());
            AutomationProperties.SetAutomationId(grid, "HeldSales");
            var tools = Ui.Row(
                Ui.Button("استعادة الطلب", () =>
                {
                    if (_cart.Count > 0 && !Ui.Confirm("استبدال السلة الحالية بالطلب المعلق؟")) return;
                    var id = Ui.Selected(grid);
                    var heldWarehouse = _store.HeldWarehouse(id);
                    // Switching warehouses on recall is refused while the purchase cart has lines,
                    // since those belong to the current warehouse.
                    if (_purchase.Count > 0 && heldWarehouse != _warehouseId) throw new BusinessException("اعتمد أو امسح سلة الشراء قبل استعادة طلب من مستودع آخر.");
                    var recalled = _store.LoadHeld(id);
                    _warehouseId = heldWarehouse;
                    // The held lines' first price list becomes the active one; an empty order
                    // falls back to price list 1.
                    _posPriceListId = recalled.FirstOrDefault()?.PriceListId ?? 1;
                    // Discounts are reset because held carts never carry one, and the held id is
                    // kept so checkout can settle that order.
                    _cart.Clear(); _cart.AddRange(recalled); _heldId = id; _discount = 0; _flatDiscount = 0; _requestKey = Guid.NewGuid().ToString("N"); Pos(); window.Close();
                }, false),
                Ui.Button("حذف الطلب", () => { if (Ui.Confirm("حذف الطلب المعلق؟")) { _store.DeleteHeld(Ui.Selected(grid)); grid.ItemsSource = _store.HeldSales().DefaultView; } }));
            KeyboardActions.Configure(grid,
                new RowAction("استعادة الطلب", () => tools.Children[0].RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)), Key.Enter),
                new RowAction("حذف الطلب", () => tools.Children[1].RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)), Key.Delete));
            KeyboardActions.DialogKeys(window);
            DockPanel.SetDock(tools, Dock.Bottom); panel.Children.Add(tools); panel.Children.Add(grid);
            window.Content = panel;
            return window;
        }

    void Checkout()
    {
        if (_cart.Count == 0) throw new BusinessException("السلة فارغة.");
        if (_store.CurrentShift is null) throw new BusinessException("افتح الصندوق أولًا.");
        var quote = _store.Quote(_cart, _discount, _flatDiscount);
        new PaymentWindow(this, _store, quote.Total, "الدفع", _store.Contacts("customer"), (payments, contact) =>
        {
            // The request key passed with the sale lets the store recognise a repeated post of the
            // same checkout; it is renewed only after a successful post.
            var id = _store.PostDocument("sale", _cart, payments, contact, _discount, requestKey: _requestKey, heldId: _heldId, warehouseId: _warehouseId, flatDiscount: _flatDiscount);
            _cart.Clear(); _heldId = null; _discount = 0; _flatDiscount = 0; _requestKey = Guid.NewGuid().ToString("N"); Pos(); ReceiptWindow.Show(this, _store, id);
        }).ShowDialog();
    }

    internal void OpenPosLayout()
    {
        PosLayoutWindow? editor = null;
        editor = new PosLayoutWindow(this, _store, () =>
        {
            // The product view reloads only when the edited layout is this company's; Core reads the
            // layout afresh, so there is no cache to drop.
            if (editor?.Affects(_store) == true) PosProductsView(editor);
        });
        editor.ShowDialog();
    }

    private static void AddProductSelectionColumn(DataGrid grid)
    {
        var checkBox = new FrameworkElementFactory(typeof(CheckBox));
        checkBox.SetValue(AutomationProperties.AutomationIdProperty, "ProductRowSelection");
        checkBox.SetValue(AutomationProperties.NameProperty, L.T("تحديد الصنف"));
        checkBox.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        checkBox.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        checkBox.SetValue(MarginProperty, new Thickness(4));
        checkBox.SetValue(FocusableProperty, false);
        checkBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { RelativeSource = new(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1), Mode = BindingMode.OneWay });
        // The click is handled here and toggles the row's membership in the multi-selection
        // directly, so clicking the box does not reset selection to that single row.
        checkBox.AddHandler(PreviewMouseLeftButtonDownEvent, new System.Windows.Input.MouseButtonEventHandler((sender, e) =>
        {
            if (sender is not CheckBox { DataContext: DataRowView view }) return;
            e.Handled = true;
            if (grid.SelectedItems.Contains(view)) grid.SelectedItems.Remove(view);
            else grid.SelectedItems.Add(view);
        }));
        RoutedEventHandler toggled = (sender, e) =>
        {
            if (sender is not CheckBox { DataContext: DataRowView view } box) return;
            e.Handled = true;
            if (box.IsChecked == true && !grid.SelectedItems.Contains(view)) grid.SelectedItems.Add(view);
            else if (box.IsChecked != true && grid.SelectedItems.Contains(view)) grid.SelectedItems.Remove(view);
            // The binding is one-way from the row's IsSelected, so after a toggle the box is
            // refreshed from the row to stay in line with the actual selection.
            box.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateTarget();
        };
        checkBox.AddHandler(ToggleButton.CheckedEvent, toggled);
        checkBox.AddHandler(ToggleButton.UncheckedEvent, toggled);
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "",
            Width = 42, MinWidth = 42, MaxWidth = 42,
            CanUserSort = false, CanUserResize = false, CanUserReorder = false,
            CellTemplate = new DataTemplate { VisualTree = checkBox }
        });
    }

#if false // Bulk removal is built around BulkRemovalScope (MainWindow.Products.cs): this body needs ObservableProducts, RemoveProductsReplacingCapture and product caches the current Core lacks.
        internal Window ProductBulkRemovalWindow(IReadOnlyCollection<long> ids, bool allProducts = false)
        {
            var selected = ids.ToHashSet();
            void Invalidate() { ProductsCacheVersion++; InvalidateDashboard(); }
            // Bumping the cache version before the preview is built keeps the preview and later
            // comparison from working on cached product data.
            Invalidate();
            var preview = _store.PreviewProductsRemoval(selected);
            var capturedIds = preview.Items.Select(p => p.Id).ToArray();
            var window = new Window { Owner = this, Title = L.T(allProducts ? "حذف كل الأصناف" : "حذف الأصناف المحددة"), Width = 860, Height = 620, WindowStartupLocation = WindowStartupLocation.CenterOwner, FlowDirection = L.Flow };
            KeyboardActions.DialogKeys(window);
            var panel = new DockPanel { Margin = new Thickness(18) };
            var header = new StackPanel();
            header.Children.Add(Ui.Text(allProducts ? "مراجعة حذف كل الأصناف" : "مراجعة حذف الأصناف المحددة", 22, true));
            header.Children.Add(Ui.Text(allProducts ? "يشمل كل أصناف الشركة، بما فيها المؤرشفة، ولا يتقيّد بالبحث الحالي." : "تُطبق العملية على الأصناف المحددة في هذه المعاينة فقط.", 14, false));
            var summary = Ui.Text((L.IsEnglish ? $"Selected: {preview.Total}  •  Delete permanently: {preview.DeleteCount}  •  Archive: {preview.ArchiveCount}" : $"المحدد: {preview.Total}  •  حذف نهائي: {preview.DeleteCount}  •  أرشفة: {preview.ArchiveCount}"), 16, true);
            AutomationProperties.SetAutomationId(summary, "BulkRemovalSummary");
            header.Children.Add(summary);
            header.Children.Add(Ui.Text("الأصناف غير المستخدمة تُحذف نهائيًا. الأصناف ذات الحركات أو الارتباطات تُؤرشف مع الحفاظ على الفواتير والأرصدة.", 13, false));
            DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header);
            var footer = new StackPanel();
            var acknowledge = new CheckBox { Content = L.T("أفهم أن هذه العملية تشمل كل أصناف الشركة المعروضة في المعاينة."), Margin = new Thickness(4,10,4,6), Visibility = allProducts ? Visibility.Visible : Visibility.Collapsed };
            AutomationProperties.SetAutomationId(acknowledge, "ConfirmAllProducts");
            footer.Children.Add(acknowledge);
            var confirm = Ui.Button("تأكيد الحذف / الأرشفة", Commit, false, "ConfirmBulkRemoval");
            // With allProducts the confirm button starts disabled and is enabled only by the
            // acknowledgement checkbox; an empty preview never enables it in either mode.
            confirm.IsEnabled = !allProducts && preview.Total > 0;
            acknowledge.Checked += (_,_) => confirm.IsEnabled = preview.Total > 0;
            acknowledge.Unchecked += (_,_) => confirm.IsEnabled = false;
            void Commit()
            {
                // Commit proceeds only if the products the store now reports, in the same order,
                // are exactly the ids captured by the preview; any addition, removal or reordering
                // since the window opened forces the user to reopen the preview instead of acting
                // on a stale list.
                if (!capturedIds.SequenceEqual(_store.ObservableProducts(true, null, null).Select(p => p.Id))) throw new BusinessException(L.T("تغيّرت قائمة الأصناف. أعد فتح المعاينة."));
                // The acknowledgement is checked again here, since Commit can be reached by more
                // than the button's enabled state.
                if (allProducts && acknowledge.IsChecked != true) throw new BusinessException(L.T("أكّد حذف كل الأصناف أولًا."));
                // Each entry is sent as "id:archive" as decided at preview time, so the store
                // receives the previewed action per product alongside the selected ids.
                var result = _store.RemoveProductsReplacingCapture(selected, preview.Items.Select(p => $"{p.Id}:{p.Archive}").ToArray());
                // Caches are invalidated again after the change so product views and the dashboard
                // rebuild from the new state rather than the counts seen before removal.
                Invalidate();
                window.Close();
                MessageBox.Show(window, L.IsEnglish ? $"Deleted: {result.Deleted}  •  Archived: {result.Archived}" : $"تم الحذف: {result.Deleted}  •  أُرشف: {result.Archived}", L.T("الأصناف"), MessageBoxButton.OK, MessageBoxImage.Information);
                RunAuxiliary(ProductsView);
            }
            var cancel = Ui.Button("إلغاء", window.Close, true, "CancelBulkRemoval");
            cancel.IsCancel = true;
            var actions = new WrapPanel { Children = { confirm, cancel } };
            footer.Children.Add(actions);
            footer.Children.Add(Ui.Text("الحذف النهائي لا يمكن التراجع عنه. قد تتحول أصناف إضافية إلى الأرشفة إذا سُجلت لها حركات قبل التأكيد.", 12, false));
            DockPanel.SetDock(footer, Dock.Bottom); panel.Children.Add(footer);
            var table = new DataTable(); table.Columns.Add("الصنف"); table.Columns.Add("الإجراء"); table.Columns.Add("السبب");
            foreach (var item in preview.Items) table.Rows.Add(item.Name, L.T(item.Archive ? "أرشفة" : "حذف نهائي"), L.T(item.Reason));
            var grid = Ui.Grid(table); AutomationProperties.SetAutomationId(grid, "BulkRemovalPreview"); panel.Children.Add(grid);
            window.Content = panel; InitialFocus.Prefer(window, cancel); return window;
        }
#endif
}
