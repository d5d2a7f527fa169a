/*
 * Replaces mouse-wheel scrolling of a WPF ScrollViewer with one pixel-based move per wheel event,
 * on the vertical axis or, when HorizontalWheel is set, the horizontal one. The wheel handler
 * works out a destination and either jumps there or starts a timer whose ticks ease the offset
 * toward it over 110 ms. Shared fields hold the start, the destination and the last offset set, so
 * a new wheel tick builds on the pending destination. Scroll changes from other sources, mouse
 * presses, page keys and unloading stop the motion.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Bravivia.Desktop;

internal class SmoothScrollViewer : ScrollViewer
{
    /// <summary>
    /// Ticks at Input priority every 16 ms, about 60 frames per second, and each tick calls
    /// Advance.
    /// </summary>
    private readonly DispatcherTimer _motion = new(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(16) };
    private readonly Stopwatch _elapsed = new();
    /// <summary>
    /// The animation's start offset, its destination, and the offset last passed to ScrollTo, which
    /// OnScrollChanged uses to notice movement from another source.
    /// </summary>
    private double _start, _target, _applied;
    /// <summary>
    /// Set after a non-animated jump until the layout reports the new offset, so the next wheel
    /// tick builds on _target instead of a stale offset.
    /// </summary>
    private bool _pendingImmediate;

    public bool HorizontalWheel { get; init; }
    public bool AnimateWheel { get; set; } = SystemParameters.ClientAreaAnimation;

    private double Offset => HorizontalWheel ? HorizontalOffset : VerticalOffset;
    private double Scrollable => HorizontalWheel ? ScrollableWidth : ScrollableHeight;

    public SmoothScrollViewer()
    {
        _motion.Tick += (_, _) => Advance();
        Unloaded += (_, _) => Stop();
        // Keeps the content moving live during the animation.
        IsDeferredScrollingEnabled = false;
    }

    private void ScrollTo(double offset)
    {
        if (HorizontalWheel)
        {
            ScrollToHorizontalOffset(offset);
            return;
        }

        ScrollToVerticalOffset(offset);
    }

    private void Stop()
    {
        _motion.Stop();
        _elapsed.Reset();
        _pendingImmediate = false;
        // Resyncs the destination to the real offset, so the next wheel tick starts from where the
        // content is.
        _target = Offset;
    }

    protected override void OnScrollChanged(ScrollChangedEventArgs e)
    {
        base.OnScrollChanged(e);
        // Ignores scroll events bubbling up from nested scroll viewers.
        if (e.OriginalSource != this) return;
        // Another source moved the content while animating: give way to it.
        if (_motion.IsEnabled && Math.Abs(Offset - _applied) > 2) Stop();
        // Without motion, the destination follows the real offset, unless a jump is pending and
        // has not yet landed within 1 pixel of _target.
        if (!_motion.IsEnabled && (!_pendingImmediate || Math.Abs(Offset - _target) < 1))
        {
            _target = Offset;
            _pendingImmediate = false;
        }
    }

    protected override void OnPreviewMouseDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        Stop();
        base.OnPreviewMouseDown(e);
    }

    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key is System.Windows.Input.Key.PageUp or System.Windows.Input.Key.PageDown or System.Windows.Input.Key.End or System.Windows.Input.Key.Home)
        {
            Stop();
        }

        base.OnPreviewKeyDown(e);
    }

    protected override void OnPreviewMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
    {
        if (Scrollable <= 0 || e.Delta == 0)
        {
            base.OnPreviewMouseWheel(e);
            return;
        }

        if (!HorizontalWheel)
        {
            // Walks up from the wheel's source toward this viewer and stops at the first element
            // that is not a Visual.
            for (var origin = e.OriginalSource as DependencyObject; origin is not null && origin != this; origin = origin as Visual is null ? null : VisualTreeHelper.GetParent(origin))
            {
                // A focused nested scroller that can still move in the wheel's direction keeps the
                // wheel.
                if (origin is ScrollViewer { IsKeyboardFocusWithin: true } nested && nested.ScrollableHeight > 0 &&
                    ((e.Delta > 0 && nested.VerticalOffset > 0) || (e.Delta < 0 && nested.VerticalOffset < nested.ScrollableHeight)))
                {
                    base.OnPreviewMouseWheel(e);
                    return;
                }
            }
        }

        // Consecutive ticks accumulate: two quick notches add up from the pending destination, not
        // the current offset.
        var current = _motion.IsEnabled || _pendingImmediate ? _target : Offset;
        // A negative setting scrolls 85% of the viewport per notch. Otherwise it is 36 pixels per
        // line, at least 60; for example, 3 lines give 108 pixels per 120-unit notch.
        var pixels = SystemParameters.WheelScrollLines < 0
            ? (HorizontalWheel ? ViewportWidth : ViewportHeight) * .85
            : Math.Max(60, SystemParameters.WheelScrollLines * 36);
        var destination = Math.Clamp(current - (e.Delta / 120.0 * pixels), 0, Scrollable);
        // At an edge the move is empty, so default wheel handling is left to run.
        if (Math.Abs(destination - current) < .01)
        {
            base.OnPreviewMouseWheel(e);
            return;
        }

        e.Handled = true;
        _start = Offset;
        _target = destination;
        _applied = Offset;
        if (!AnimateWheel)
        {
            _pendingImmediate = true;
            ScrollTo(destination);
            return;
        }

        _pendingImmediate = false;
        _elapsed.Restart();
        _motion.Start();
    }

    private void Advance()
    {
        var progress = Math.Min(1, _elapsed.Elapsed.TotalMilliseconds / 110);
        var eased = 1 - Math.Pow(1 - progress, 3);
        // Cubic ease-out: at 55 ms the progress is 0.5 and the eased value is 1 − 0.125 = 0.875,
        // so 87.5% of the distance is covered.
        _applied = _start + ((_target - _start) * eased);
        ScrollTo(_applied);
        if (progress >= 1)
        {
            _motion.Stop();
            _elapsed.Reset();
        }
    }
}

/// <summary>The vertical scroller each page is placed in.</summary>
internal sealed class PageViewport : SmoothScrollViewer
{
    /// <summary>
    /// Pixel scrolling (CanContentScroll false) matches the pixel offsets the wheel animation
    /// computes. Touch panning is vertical only, and the viewer takes no focus.
    /// </summary>
    public PageViewport(FrameworkElement page)
    {
        Content = page;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        PanningMode = PanningMode.VerticalOnly;
        CanContentScroll = false;
        Focusable = false;
    }
}
