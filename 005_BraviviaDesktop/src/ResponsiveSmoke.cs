/*
 * Runs responsive-layout checks against the desktop windows, each handed to the caller's Check
 * delegate as a label plus an action that fails by throwing. Run first creates a fresh store
 * database in the output folder with one priced product and 24 extra products. It then opens the
 * main window off-screen and reuses it across most checks, so each check starts from the state the
 * previous one left (POS page, cart line, window size). Helpers walk the visual tree by automation
 * id, pump the dispatcher before measuring, compare bounds with a one-unit tolerance, read native
 * style bits through user32 and save PNG snapshots to the same folder.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using Bravivia.Core;
using Threading = System.Windows.Threading;

namespace Bravivia.Desktop;

internal static class ResponsiveSmoke
{
  /// <summary>
  /// Caption calls this with index -16, the Win32 window-style index, to read the style flags of a
  /// window handle.
  /// </summary>
  [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int WindowBits(IntPtr handle, int index);
  [StructLayout(LayoutKind.Sequential)] private struct NativeRect { public int Left, Top, Right, Bottom; }
  /// <summary>
  /// Mirrors the native TITLEBARINFO layout: a size field that must hold the struct size before the
  /// call, the caption rectangle in device pixels, and six state words, so States must be allocated
  /// with exactly six elements before marshalling.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] private struct TitleBarInfo { public int Size; public NativeRect Rect; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public uint[] States; }
  [DllImport("user32.dll", EntryPoint = "GetTitleBarInfo")] private static extern bool GetTitleBarInfo(IntPtr handle, ref TitleBarInfo info);

  /// <summary>
  /// Pre-order, depth-first walk: yields the root, then every visual descendant in child index
  /// order. Only visual children are followed, so elements not yet templated or realized are not
  /// found.
  /// </summary>
  private static IEnumerable<DependencyObject> Children(DependencyObject root)
  {
    yield return root;
    for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
    foreach (var child in Children(VisualTreeHelper.GetChild(root, i))) yield return child;
  }
  /// <summary>
  /// First throws InvalidOperationException when no element of type T has the automation id, which
  /// makes the calling check fail.
  /// </summary>
  private static T Find<T>(DependencyObject root, string id) where T : DependencyObject => Children(root).OfType<T>().First(c => AutomationProperties.GetAutomationId(c) == id);

  /// <summary>
  /// Invoking an empty delegate at ApplicationIdle priority returns only after higher-priority
  /// queued work, such as layout, render and earlier BeginInvoke callbacks, has run; UpdateLayout
  /// then completes any pending measure and arrange so sizes read next are current.
  /// </summary>
  private static void Pump(Window window)
  {
    window.Dispatcher.Invoke(static () => { }, Threading.DispatcherPriority.ApplicationIdle);
    window.UpdateLayout();
  }

  /// <summary>
  /// Forces Normal state so later Width and Height assignments resize the window itself, and parks
  /// it far off-screen and out of the taskbar so resizing and rendering stay invisible.
  /// </summary>
  private static void Show(Window w)
  {
    w.WindowState = WindowState.Normal;
    w.WindowStartupLocation = WindowStartupLocation.Manual;
    w.Left = -20000;
    w.Top = -20000;
    w.ShowInTaskbar = false;
    w.Show();
    Pump(w);
  }

  private static void Click(Button button)
  {
    // Raises Click as a routed event instead of simulating input, so handlers run even though the
    // window is off-screen and unfocused.
    button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    Pump(Window.GetWindow(button)!);
  }

  private static void Caption(Window window)
  {
    // The mask requires caption, maximize box, minimize box and system menu together: a style with
    // only the maximize bit missing masks to 0x00CA0000, not 0x00CB0000, and throws.
    const int caption = 0x00C00000, maximize = 0x00010000, minimize = 0x00020000, menu = 0x00080000;
    if (window.WindowStyle != WindowStyle.SingleBorderWindow || window.ResizeMode != ResizeMode.CanResize ||
      (WindowBits(new WindowInteropHelper(window).Handle, -16) & (caption | maximize | minimize | menu)) != (caption | maximize | minimize | menu))
      throw new Exception("Native caption or minimize/maximize/close buttons missing");
  }

  private static void Inside(FrameworkElement child, FrameworkElement parent, bool vertical = true)
  {
    // Maps the child's render bounds into parent coordinates; with a 640-wide parent, a child
    // spanning 600..641 passes while 600..642 throws. Passing vertical false skips the top and
    // bottom test for content expected to scroll.
    var rect = child.TransformToAncestor(parent).TransformBounds(new Rect(child.RenderSize));
    if (!child.IsVisible || child.ActualWidth < 1 || rect.Left < -1 || rect.Right > parent.ActualWidth + 1 ||
      vertical && (rect.Top < -1 || rect.Bottom > parent.ActualHeight + 1))
      throw new Exception($"Clipped {AutomationProperties.GetAutomationId(child)}: {rect} within {parent.ActualWidth} x {parent.ActualHeight}");
  }

  private static void Render(Window w, string folder, string name)
  {
    Pump(w);
    // 96 DPI makes one bitmap pixel equal one device-independent unit; the window size is
    // truncated to whole pixels.
    var bitmap = new RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight, 96, 96, PixelFormats.Pbgra32);
    bitmap.Render(w);
    var encoder = new PngBitmapEncoder { Frames = { BitmapFrame.Create(bitmap) } };
    using var output = File.Create(Path.Combine(folder, $"{name}.png"));
    encoder.Save(output);
  }

  public static void Run(Action<string, Action> Check, string folder)
  {
    // The GUID gives every run its own database file; the using declaration disposes the store
    // only after all checks and the final FinishSmoke.
    using var store = Store.Create(Path.Combine(folder, "responsive-" + Guid.NewGuid() + ".db"), "متجر الشاشة الصغيرة", "LBP", "admin", "Responsive123");
    store.Login("admin", "Responsive123", false);
    store.SetDollarRate(89500);
    store.SetAllowNegativeStock(true);
    store.OpenShift(0, null);
    var product = store.SaveProduct(0, "قهوة عربية / Arabic coffee", "SCREEN-1", "مشروبات", "قطعة", 100000, 0, true, "stock");
    // Adds codes SCREEN-2 through SCREEN-25, each in its own category, so the catalog and category
    // strip have enough entries to overflow at small sizes.
    for (var index = 0; index < 24; index++)
      store.SaveProduct(0, "صنف " + index, "SCREEN-" + (index + 2), "تصنيف " + index, "قطعة", 50000, 0, true, "stock");
    var main = new MainWindow(store);
    // Read before Show, because Show forces Normal; the first check asserts the startup state.
    var mainDefault = main.WindowState;
    Show(main);

    Check("Main and login start maximized with standard native window controls; login shows database names without paths", () =>
    {
      if (mainDefault != WindowState.Maximized) throw new Exception("Main startup is not maximized");
      Caption(main);
      // This probe is shown at its own position rather than through Show, so its native title bar
      // can be measured against the real monitor work area.
      var probe = new LoginWindow { Opacity = 0, ShowInTaskbar = false };
      try
      {
        probe.Show();
        var area = WindowLayout.WorkArea(probe);
        WindowLayout.Fit(probe, area);
        Pump(probe);
        Caption(probe);
        var title = new TitleBarInfo { Size = Marshal.SizeOf<TitleBarInfo>(), States = new uint[6] };
        if (!GetTitleBarInfo(new WindowInteropHelper(probe).Handle, ref title)) throw new Exception("Cannot inspect native title bar");
        // TransformFromDevice turns the device-pixel caption rectangle into WPF units comparable
        // with the work area.
        var transform = PresentationSource.FromVisual(probe)!.CompositionTarget.TransformFromDevice;
        var topLeft = transform.Transform(new Point(title.Rect.Left, title.Rect.Top));
        var bottomRight = transform.Transform(new Point(title.Rect.Right, title.Rect.Bottom));
        // The caption must lie within the work area, allowing one unit of overhang on the left,
        // top and right but none at the bottom, and must have positive height.
        if (probe.WindowState != WindowState.Maximized || topLeft.Y < area.Top - 1 || bottomRight.Y > area.Bottom ||
          topLeft.X < area.Left - 1 || bottomRight.X > area.Right + 1 || bottomRight.Y <= topLeft.Y)
          throw new Exception("Maximized caption lies outside the monitor work area");
      }
      finally { probe.Close(); }

      var login = new LoginWindow();
      try
      {
        if (login.WindowState != WindowState.Maximized) throw new Exception("Login startup is not maximized");
        login.SelectCompany(store.Path);
        Show(login);
        Caption(login);
        // The same window shrinks through each size in turn, so every pass also tests resizing
        // from the previous one.
        foreach (var size in new[] { new Size(1366, 728), new Size(1024, 728), new Size(800, 560), new Size(640, 480) })
        {
          login.Width = size.Width; login.Height = size.Height; Pump(login);
          var combo = Find<ComboBox>(login, "CompanyDatabase");
          // The combo may show only the file name while SelectedCompanyPath keeps the full path.
          if (combo.Text != Path.GetFileName(store.Path) || login.SelectedCompanyPath != store.Path) throw new Exception("Database name selection lost its private path");
          if (Children(login).OfType<TextBox>().Any(t => t.Text.Contains(store.Path)) || Children(login).OfType<TextBlock>().Any(t => t.Text.Contains(store.Path))) throw new Exception("Login displays full company path");
          var scroll = Children(login).OfType<SmoothScrollViewer>().First();
          // Scrolling to each end proves both the database selector and the Login button can be
          // brought fully inside the window at this size.
          scroll.ScrollToTop(); Pump(login); Inside(combo, login);
          scroll.ScrollToEnd(); Pump(login); Inside(Find<Button>(login, "Login"), login);
        }
        Render(login, folder, "60-login-compact");
      }
      finally { login.Close(); }
    });

    Check("Small POS keeps cart, price columns, search and bottom categories usable with no horizontal page overflow", () =>
    {
      main.Pos();
      // The added line stays selected; every size pass checks that resizing keeps that selection.
      main.AddCart(product, true);
      foreach (var size in new[] { new Size(1366, 728), new Size(1024, 728), new Size(800, 560), new Size(640, 480) })
      {
        main.Width = size.Width; main.Height = size.Height; Pump(main);
        var content = (PageViewport)Find<ContentControl>(main, "PageContent").Content;
        content.ScrollToTop(); Pump(main);
        Inside(Find<TextBox>(main, "BarcodeSearch"), main);
        Inside(Find<ComboBox>(main, "DisplayCurrency"), main);
        Inside(Find<Button>(main, "ToggleSidebar"), main);
        var grid = Find<DataGrid>(main, "Cart");
        // The cart needs at least 90 units of height, and its columns together must fit the grid
        // width within one unit, so the grid needs no horizontal scrolling.
        if (grid.ActualHeight < 90 || grid.Columns.Sum(c => c.ActualWidth) > grid.ActualWidth + 1) throw new Exception("Cart columns or height unusable: " + grid.ActualWidth + " x " + grid.ActualHeight);
        if (content.ScrollableWidth > 1) throw new Exception("Page overflow");
        content.ScrollToEnd(); Pump(main);
        Inside(Find<Button>(main, "Checkout"), main);
        Inside(Find<ScrollViewer>(main, "CategoryScroll"), main);
        if (grid.SelectedItem is not CartRow selected || selected.Id != product) throw new Exception("Resize lost cart selection");
        // Only at 800 x 560 must the whole POS page fit without vertical scrolling; other sizes
        // may scroll.
        if (size.Width == 800)
        {
          if (content.ScrollableHeight > 1) throw new Exception("Compact POS should keep search and checkout together at 800 x 560");
          Inside(Find<TextBox>(main, "BarcodeSearch"), main); Render(main, folder, "61-pos-800");
        }
      }
      // The loop ends at 640 x 480, so this snapshot shows the smallest size.
      Render(main, folder, "62-pos-640");
    });

    Check("Compact sidebar overlays instead of squeezing content; management pages retain scrolling and wrapping controls", () =>
    {
      main.Width = 800; main.Height = 560; Pump(main);
      if (Find<DockPanel>(main, "Sidebar").IsVisible) throw new Exception("Compact sidebar starts open");
      var content = Find<ContentControl>(main, "PageContent");
      // Width is captured before opening the sidebar; an unchanged width afterwards shows the
      // sidebar overlays the page instead of narrowing it.
      var width = content.ActualWidth;
      Click(Find<Button>(main, "ToggleSidebar"));
      Inside(Find<Button>(main, "CloseSidebar"), main);
      if (Math.Abs(width - content.ActualWidth) > 1) throw new Exception("Sidebar squeezed page");
      // Navigating from the open overlay must also close it.
      Click(Find<Button>(main, "Reports"));
      if (Find<DockPanel>(main, "Sidebar").IsVisible) throw new Exception("Sidebar failed to close after navigation");
      // Each page's content must be a ScrollViewer, since the cast throws otherwise;
      // show.Method.Name names the failing page in the message.
      foreach (Action show in new Action[] { main.Products, main.Purchases, main.Contacts, main.Accounting, main.Reports, main.Invoices, main.Inventory, main.Assets, main.Cash, main.Settings, main.Dashboard })
      {
        show(); Pump(main);
        var viewer = (ScrollViewer)content.Content;
        if (viewer.ViewportHeight <= 0 || viewer.ScrollableWidth > 1) throw new Exception("Page has no usable scroll viewport: " + show.Method.Name);
        viewer.ScrollToEnd(); Pump(main);
        // After scrolling to the end, only visible buttons whose direct parent is a WrapPanel are
        // checked, and only horizontally.
        foreach (var button in Children(content).OfType<Button>().Where(b => b.IsVisible && b.Parent is WrapPanel)) Inside(button, content, false);
      }
      main.Reports(); Pump(main); Render(main, folder, "63-reports-compact");
      // Widening past the compact size must reopen the sidebar on its own.
      main.Width = 1420; main.Height = 910; Pump(main);
      if (!Find<DockPanel>(main, "Sidebar").IsVisible) throw new Exception("Wide sidebar preference lost");
    });

    Check("Dialog bounds respect the work area while preserving caption controls, action buttons and scrollable fields", () =>
    {
      // All three dialogs are built before the loop, and each is closed in finally even when its
      // checks throw.
      foreach (Window dialog in new Window[]
      {
        main.ProductForm(null, "stock"),
        new PaymentWindow(main, store, 100000, "الدفع", null, (_, _) => { }, _ => true),
        new KeypadWindow(main, "المبلغ")
      })
      {
        try
        {
          Show(dialog);
          // Fits the dialog into a 640 x 480 area at the off-screen position, simulating a small
          // work area; the size test below allows one unit of slack.
          WindowLayout.Fit(dialog, new Rect(-20000, -20000, 640, 480));
          Pump(dialog);
          Caption(dialog);
          if (dialog.ActualWidth > 641 || dialog.ActualHeight > 481) throw new Exception("Dialog exceeds work area");
          // The primary action is found by one of two automation ids or by a fixed content string;
          // First throws if none exists.
          var action = Children(dialog).OfType<Button>().First(b => AutomationProperties.GetAutomationId(b) is "FormSave" or "ConfirmPayment" || Equals(b.Content, "اعتماد"));
          if (action.Parent is not WrapPanel) throw new Exception("Dialog buttons not wrapping");
          // Only the first SmoothScrollViewer is checked, and dialogs without one skip the
          // viewport test.
          var scroll = Children(dialog).OfType<SmoothScrollViewer>().FirstOrDefault();
          if (scroll is not null)
          {
            if (scroll.ViewportHeight < 40) throw new Exception("Dialog fields inaccessible");
            scroll.ScrollToEnd(); Pump(dialog);
          }
          Inside(action, dialog);
          if (dialog is PaymentWindow) Render(dialog, folder, "64-payment-compact");
        }
        finally { dialog.Close(); }
      }
    });

    Check("Warehouse and price-list selectors hide independently when single and reappear when alternatives exist", () =>
    {
      // A separate main window, so selector visibility reflects the store's current warehouses and
      // price lists, and the shared main window stays untouched.
      var pos = new MainWindow(store);
      Show(pos);
      try
      {
        pos.Pos();
        Pump(pos);
        if (Find<ComboBox>(pos, "CatalogWarehouse").IsVisible || Find<ComboBox>(pos, "CatalogPriceList").IsVisible) throw new Exception("Single option selector remains visible");
        var warehouse = store.SaveWarehouse(0, "المستودع الثاني");
        // Pos is called again after each store change so the page picks up the new option.
        pos.Pos();
        Pump(pos);
        if (!Find<ComboBox>(pos, "CatalogWarehouse").IsVisible || Find<ComboBox>(pos, "CatalogPriceList").IsVisible) throw new Exception("Selectors not independently hidden");
        var list = store.SavePriceList(0, "سعر خاص");
        // Sets 125000 for the product's unit in the new list; the cart price must then match that
        // list, not the base price of 100000.
        store.SetListPrice(product, "قطعة", list, 125000);
        pos.Pos(); Pump(pos);
        Find<ComboBox>(pos, "CatalogWarehouse").SelectedValue = warehouse;
        Pump(pos);
        Find<ComboBox>(pos, "CatalogPriceList").SelectedValue = list;
        Pump(pos);
        pos.AddCart(product, true);
        if (Find<DataGrid>(pos, "Cart").Items.OfType<CartRow>().Single().Price != Ui.ViewInput(125000, "LBP")) throw new Exception("Hidden selector changes broke pricing");
        // Once the cart has a line, both selectors must be disabled so the warehouse and price
        // list cannot change under it.
        if (Find<ComboBox>(pos, "CatalogWarehouse").IsEnabled || Find<ComboBox>(pos, "CatalogPriceList").IsEnabled) throw new Exception("Nonempty cart lost selection locks");
        pos.Purchases();
        Pump(pos);
        if (!Find<ComboBox>(pos, "CatalogWarehouse").IsVisible) throw new Exception("Purchase warehouse alternatives missing");
      }
      finally { pos.FinishSmoke(); }
    });

    Check("Trash effect is a valid short local WAV distinct from the cash chime", () =>
    {
      var wav = TrashSound.Create();
      using (var stream = new MemoryStream(wav))
      using (var player = new System.Media.SoundPlayer(stream))
      {
        player.Load();
        // Besides loading through SoundPlayer, the bytes must start with RIFF, carry a data size
        // at offset 40 equal to the length minus the 44-byte canonical header, and differ from the
        // cash sound.
        if (!player.IsLoadCompleted || System.Text.Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || BitConverter.ToInt32(wav, 40) != wav.Length - 44 || wav.AsSpan().SequenceEqual(CashSound.Create())) throw new Exception("Invalid trash WAV");
      }
    });

    // Ends the shared main window before the using declaration disposes the store.
    main.FinishSmoke();
  }
}
