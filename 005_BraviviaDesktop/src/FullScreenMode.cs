/*
 * Gives a WPF window a borderless full-screen mode that covers its whole monitor, with one
 * Controller per window kept in a weak table so the mapping does not keep windows alive. Enter and
 * Exit also set the process-wide SessionEnabled flag, which AttachStartup reads so windows opened
 * later follow the last choice. The Controller saves the window's style, resize mode and size
 * limits on entry and restores them on exit. While the mode is active, a window-procedure hook
 * widens the maximized size from the work area to the full monitor. Minimizing during full screen
 * leaves the mode and clears the session flag, and ToggleButton keeps its label in step through
 * the Changed event.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Bravivia.Desktop;

internal static class FullScreenMode
{
    /// <summary>
    /// GetValue creates at most one Controller per window, and the entry goes away once the window
    /// is collected.
    /// </summary>
    static readonly ConditionalWeakTable<Window, Controller> Controllers = new();

    /// <summary>
    /// Starts true, so the first window passed to AttachStartup opens in full screen until some
    /// Exit turns it off.
    /// </summary>
    internal static bool SessionEnabled { get; private set; } = true;

    /// <summary>
    /// A window with no controller yet reports false, and no controller is created for it.
    /// </summary>
    internal static bool IsActive(Window window) => Controllers.TryGetValue(window, out var controller) && controller.Active;

    internal static void AttachStartup(Window window)
    {
        // The controller is created even when the session is off, so its hooks are ready if Enter
        // is called later.
        var controller = Controllers.GetValue(window, w => new Controller(w));
        if (SessionEnabled) controller.Enter();
    }

    internal static void Enter(Window window)
    {
        SessionEnabled = true;
        Controllers.GetValue(window, w => new Controller(w)).Enter();
    }

    internal static void Exit(Window window)
    {
        // The flag is cleared even when the window never had a controller, which affects later
        // AttachStartup calls.
        SessionEnabled = false;
        if (Controllers.TryGetValue(window, out var controller)) controller.Exit();
    }

    /// <summary>
    /// The label and automation name always match the current state, because Update runs at
    /// creation and again on each Changed while the button is loaded.
    /// </summary>
    internal static Button ToggleButton(Window window, string id = "ToggleFullScreen")
    {
        var button = Ui.Button("", () =>
        {
            if (IsActive(window)) Exit(window);
            else Enter(window);
        }, true, id);
        var controller = Controllers.GetValue(window, w => new Controller(w));

        void Update()
        {
            button.Content = IsActive(window) ? "إغلاق وضع ملء الشاشة" : "فتح وضع ملء الشاشة";
            AutomationProperties.SetName(button, button.Content.ToString());
        }

        void OnChanged(object? sender, EventArgs args) => Update();

        button.Loaded += (_, _) =>
        {
            controller.Changed += OnChanged;
            Update();
        };
        // Unsubscribing on Unloaded stops the controller's event from holding this button; a later
        // Loaded subscribes again.
        button.Unloaded += (_, _) => controller.Changed -= OnChanged;
        Update();
        return button;
    }

    internal static void ResetSessionForSmoke()
    {
        // Can only be called in smoke mode; elsewhere it throws.
        if (!App.IsSmoke) throw new InvalidOperationException();
        SessionEnabled=true;
    }

    sealed class Controller
    {
        readonly Window _window;
        HwndSource?_source;
        /// <summary>
        /// Set while Enter or Exit change WindowState, so StateChanged ignores the state changes
        /// they cause.
        /// </summary>
        bool _changing;
        /// <summary>
        /// Set when full screen was left while minimized, so the next restore from minimized goes
        /// to Maximized.
        /// </summary>
        bool _maximizeOnResume;
        WindowStyle _style;
        ResizeMode _resize;
        double _maxWidth;
        double _maxHeight;
        internal bool Active { get; private set; }
        internal event EventHandler? Changed;

        internal Controller(Window window)
        {
            _window=window;
            window.SourceInitialized+=SourceInitialized;
            window.StateChanged+=StateChanged;
            window.Closed+=Closed;
            // If the window already has a handle, the hook is attached now; otherwise it waits for
            // SourceInitialized.
            if (new WindowInteropHelper(window).Handle!=nint.Zero) AttachSource();
        }

        void SourceInitialized(object? sender, EventArgs args) => AttachSource();

        void AttachSource()
        {
            _source=HwndSource.FromHwnd(new WindowInteropHelper(_window).Handle);
            _source?.AddHook(Hook);
        }

        /// <summary>
        /// Acts only while Active and only when lParam points at the min/max structure. It zeroes
        /// the maximized position and sets the maximized and tracking sizes to the monitor
        /// rectangle. For example, a monitor from Left -1920 to Right 0 gives X = 1920. If
        /// GetMonitorInfo fails, the message is left unhandled.
        /// </summary>
        nint Hook(nint handle,int message,nint wParam,nint lParam,ref bool handled)
        {
            if (Active&&message==0x0024&&lParam!=nint.Zero)
            {
                var info=new MonitorInfo {Size=Marshal.SizeOf<MonitorInfo>()};
                if (GetMonitorInfo(MonitorFromWindow(handle,2),ref info))
                {
                    var limits=Marshal.PtrToStructure<MinMaxInfo>(lParam);
                    limits.MaxPosition=new();
                    limits.MaxSize=new() {X=info.Monitor.Right-info.Monitor.Left,Y=info.Monitor.Bottom-info.Monitor.Top};
                    limits.MaxTrackSize=limits.MaxSize;
                    Marshal.StructureToPtr(limits,lParam,false);
                    handled=true;
                }
            }
            return nint.Zero;
        }

        internal void Enter()
        {
            // Repeated calls do nothing, so the saved chrome is never overwritten with full-screen
            // values.
            if(Active)return;
            _style=_window.WindowStyle;
            _resize=_window.ResizeMode;
            _maxWidth=_window.MaxWidth;
            _maxHeight=_window.MaxHeight;
            _changing=true;
            try
            {
                Active=true;
                _maximizeOnResume=false;
                // Going through Normal before setting Maximized makes the window maximize again
                // under the new style and limits, and the hook then supplies the monitor size.
                _window.WindowState=WindowState.Normal;
                _window.WindowStyle=WindowStyle.None;
                _window.ResizeMode=ResizeMode.CanMinimize;
                // Without infinite limits, a saved MaxWidth or MaxHeight would cap the window
                // below the monitor size.
                _window.MaxWidth=double.PositiveInfinity;
                _window.MaxHeight=double.PositiveInfinity;
                _window.WindowState=WindowState.Maximized;
            }
            finally
            {
                _changing=false;
            }
            // Raised after _changing is cleared, so handlers see a finished transition.
            Changed?.Invoke(this,EventArgs.Empty);
        }

        internal void Exit()
        {
            if(!Active)return;
            _changing=true;
            try
            {
                // Read before any change, because the restore steps below must not un-minimize a
                // minimized window.
                var minimized=_window.WindowState==WindowState.Minimized;
                Active=false;
                if(!minimized)_window.WindowState=WindowState.Normal;
                _window.WindowStyle=_style;
                _window.ResizeMode=_resize;
                _window.MaxWidth=_maxWidth;
                _window.MaxHeight=_maxHeight;
                // Fits the restored bounds to the work area before the window is maximized in
                // normal chrome.
                WindowLayout.Fit(_window,WindowLayout.WorkArea(_window));
                _maximizeOnResume=minimized;
                if(!minimized)_window.WindowState=WindowState.Maximized;
            }
            finally
            {
                _changing=false;
            }
            Changed?.Invoke(this,EventArgs.Empty);
        }

        void StateChanged(object? sender, EventArgs args)
        {
            if (_changing)return;
            // Minimizing in full screen turns the session off and exits. Because Exit sees
            // Minimized, the window stays minimized and _maximizeOnResume is set, so a later
            // restore reaches the else branch and maximizes.
            if(Active&&_window.WindowState==WindowState.Minimized)
            {
                FullScreenMode.SessionEnabled=false;
                Exit();
            }
            else if(_maximizeOnResume&&_window.WindowState!=WindowState.Minimized)
            {
                _maximizeOnResume=false;
                _window.WindowState=WindowState.Maximized;
            }
        }

        /// <summary>
        /// Removes the hook and every window subscription, and drops all Changed subscribers, such
        /// as toggle buttons.
        /// </summary>
        void Closed(object? sender, EventArgs args)
        {
            _source?.RemoveHook(Hook);
            _source=null;
            _window.SourceInitialized-=SourceInitialized;
            _window.StateChanged-=StateChanged;
            _window.Closed-=Closed;
            Changed=null;
        }
    }

    /// <summary>
    /// Field order and sequential layout must match the native structure that the hook reads from
    /// and writes back to lParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MinMaxInfo
    {
        public NativePoint Reserved;
        public NativePoint MaxSize;
        public NativePoint MaxPosition;
        public NativePoint MinTrackSize;
        public NativePoint MaxTrackSize;
    }

    /// <summary>
    /// Size must be set to the struct size before GetMonitorInfo is called, as Hook does.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public int Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct NativePoint
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    static extern nint MonitorFromWindow(nint window,uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    static extern bool GetMonitorInfo(nint monitor,ref MonitorInfo info);
}
