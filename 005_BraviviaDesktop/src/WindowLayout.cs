namespace Bravivia.Desktop;

/// <summary>Keeps every window inside the screen's work area.</summary>
internal static class WindowLayout
{
    /// <summary>
    /// Class handler for every window's Loaded event: fits the window to the work area and places
    /// the first cursor.
    /// </summary>
    internal static void Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window || !ReferenceEquals(e.OriginalSource, window)) return;
        Fit(window, WorkArea(window));
        InitialFocus.Queue(window);
    }

    /// <summary>The work area of the screen, in device-independent units.</summary>
    internal static Rect WorkArea(Window window) => SystemParameters.WorkArea;

    /// <summary>
    /// Limits a normal window's size to the area and moves it inside the area when it overlaps it;
    /// a window placed wholly outside on purpose stays where it is. A maximized window keeps its
    /// state and size.
    /// </summary>
    internal static void Fit(Window window, Rect area)
    {
        if (window.WindowState != WindowState.Normal) return;
        window.MinWidth = Math.Min(window.MinWidth, area.Width);
        window.MinHeight = Math.Min(window.MinHeight, area.Height);
        window.MaxWidth = Math.Min(window.MaxWidth, area.Width);
        window.MaxHeight = Math.Min(window.MaxHeight, area.Height);
        var width = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
        var height = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
        if (width > area.Width) window.Width = width = area.Width;
        if (height > area.Height) window.Height = height = area.Height;
        if (double.IsNaN(window.Left) || double.IsNaN(window.Top) || !area.IntersectsWith(new Rect(window.Left, window.Top, width, height))) return;
        window.Left = Math.Clamp(window.Left, area.Left, area.Right - width);
        window.Top = Math.Clamp(window.Top, area.Top, area.Bottom - height);
    }
}
