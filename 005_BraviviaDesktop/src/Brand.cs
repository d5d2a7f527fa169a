using System.Windows.Media.Imaging;

namespace Bravivia.Desktop;

/// <summary>The program's logo and background, drawn in code.</summary>
internal static class Brand
{
    /// <summary>
    /// Deep and Bright are the two ends of every gradient, so the logo and the background share one
    /// palette.
    /// </summary>
    private static readonly Color Deep = Color.FromRgb(15, 45, 82), Bright = Color.FromRgb(29, 111, 184);

    /// <summary>A 256-pixel mark: a balance on a rounded blue square; also the window icon.</summary>
    public static BitmapSource Logo { get; } = Render(256, 256, dc =>
    {
        dc.DrawRoundedRectangle(new LinearGradientBrush(Bright, Deep, 45), null, new Rect(8, 8, 240, 240), 52, 52);
        var pen = new Pen(Brushes.White, 14) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.DrawLine(pen, new Point(128, 62), new Point(128, 196));
        dc.DrawLine(pen, new Point(62, 92), new Point(194, 92));
        dc.DrawLine(pen, new Point(88, 196), new Point(168, 196));
        // The pans hang at 70 and 186, each 58 pixels either side of the post at 128, so the
        // balance is symmetric.
        foreach (var x in new[] { 70.0, 186.0 })
        {
            var pan = new StreamGeometry();
            // The figure is closed and filled, so the arc and the chord between its ends make a
            // solid pan 68 pixels wide at y 142.
            using (var g = pan.Open()) { g.BeginFigure(new Point(x - 34, 142), true, true); g.ArcTo(new Point(x + 34, 142), new Size(34, 26), 0, false, SweepDirection.Counterclockwise, true, false); }
            dc.DrawGeometry(Brushes.White, null, pan);
            // Each pan hangs from two strings that run from 8 pixels either side of its centre on
            // the beam to 28 pixels either side at the rim.
            dc.DrawLine(new Pen(Brushes.White, 5), new Point(x - 8, 92), new Point(x - 28, 142));
            dc.DrawLine(new Pen(Brushes.White, 5), new Point(x + 8, 92), new Point(x + 28, 142));
        }
        // The knob is drawn last so it covers the rounded caps where the post meets the beam.
        dc.DrawEllipse(Brushes.White, null, new Point(128, 62), 12, 12);
    });

    /// <summary>A 1600 by 1000 pixel dark blue background with soft light circles.</summary>
    public static BitmapSource Background { get; } = Render(1600, 1000, dc =>
    {
        dc.DrawRectangle(new LinearGradientBrush(Deep, Bright, 30), null, new Rect(0, 0, 1600, 1000));
        // Each tuple is a centre, a radius and an alpha; an alpha of 30 out of 255 is about 12%
        // white.
        foreach (var (x, y, r, a) in new[] { (1350.0, 180.0, 420.0, (byte)30), (220.0, 860.0, 360.0, (byte)24), (900.0, 520.0, 220.0, (byte)14) })
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(a, 255, 255, 255)), null, new Point(x, y), r, r);
    });

    /// <summary>The logo at the given size.</summary>
    public static FrameworkElement Mark(double size) => new Image { Source = Logo, Width = size, Height = size, Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>A grid filled with the background; dimmed darkens it, for the lock screen.</summary>
    public static Grid Backdrop(bool dimmed)
    {
        // UniformToFill keeps the 16:10 ratio and crops the edges instead of distorting the
        // circles.
        var grid = new Grid { Background = new ImageBrush(Background) { Stretch = Stretch.UniformToFill } };
        // An alpha of 110 out of 255 lays a dark tint of about 43% over the background.
        if (dimmed) grid.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(110, 5, 15, 30)) });
        return grid;
    }

    /// <summary>
    /// Logo and Background are built once, when the class is first used, and every window shares
    /// the same frozen bitmaps.
    /// </summary>
    private static BitmapSource Render(int width, int height, Action<DrawingContext> draw)
    {
        var visual = new DrawingVisual();
        // The drawing context has to be closed before rendering, because WPF commits a visual's
        // content only when its context closes.
        using (var dc = visual.RenderOpen()) draw(dc);
        // At 96 DPI one drawing unit is one pixel, so the 256 and 1600 by 1000 coordinates map one
        // to one.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        // Freezing makes the bitmap read-only, so it can be shared across elements and threads.
        bitmap.Render(visual); bitmap.Freeze();
        return bitmap;
    }
}
