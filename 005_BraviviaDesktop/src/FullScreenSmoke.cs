/*
 * Runs an automated smoke test of full-screen mode against a temporary store. It drives a
 * LoginWindow, a MainWindow, a second MainWindow and an owned dialog through a fixed sequence of
 * scenarios, each passed to the caller's check delegate with a description. Results are checked
 * both through WPF properties and through native window rectangles, monitor bounds and style bits,
 * and PNG snapshots are written to the folder. The checks share one MainWindow and the static
 * session flag, so each scenario starts from the state the one before left behind. The flag is
 * reset before the sequence and again in the final cleanup.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Application=System.Windows.Application;

namespace Bravivia.Desktop;

internal static class FullScreenSmoke
{
    /// <summary>
    /// Walks the visual tree depth-first in pre-order, starting with the root itself, by recursing
    /// into each child.
    /// </summary>
    static IEnumerable<DependencyObject> Children(DependencyObject root)
    {
        yield return root;
        for (int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++)foreach(var child in Children(VisualTreeHelper.GetChild(root,i)))yield return child;
    }

    /// <summary>
    /// Single throws when no button or more than one button has the id, so a duplicated id also
    /// fails the check.
    /// </summary>
    static Button FindButton(Window window,string id)=>Children(window).OfType<Button>().Single(b=>AutomationProperties.GetAutomationId(b)==id);

    static void Pump(Window window)
    {
        // An empty Invoke at ApplicationIdle returns only after queued work at higher priorities
        // has run; UpdateLayout then settles any pending layout.
        window.Dispatcher.Invoke(()=> {},DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
    }

    static void Click(Button button)
    {
        // Raises Click directly on the button, which runs its handlers without real input, then
        // waits for the results.
        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Pump(Window.GetWindow(button));
    }

    /// <summary>
    /// Requires the full-screen state and window style, no Topmost, and style bits read at index
    /// -16 with the first mask set and the second clear, as the error text states. Each native edge
    /// must be within 1 pixel of the monitor edge: with a monitor of 0,0,1920,1080, a rect Left of
    /// -1 passes and -2 fails.
    /// </summary>
    static void Full(Window window)
    {
        Pump(window);
        var handle=new WindowInteropHelper(window).Handle;
        var monitor=new MonitorInfo {Size=Marshal.SizeOf<MonitorInfo>()};
        if (!GetWindowRect(handle,out var rect)
            ||!GetMonitorInfo(MonitorFromWindow(handle,2),ref monitor))
            throw new Exception("Native monitor inspection failed");
        if (!FullScreenMode.IsActive(window)||window.WindowStyle!=WindowStyle.None
            ||window.WindowState!=WindowState.Maximized||window.Topmost
            ||(WindowBits(handle,-16)&0x00020000)==0||(WindowBits(handle,-16)&0x00c00000)!=0)
            throw new Exception("Full screen must hide native caption, allow minimize and remain non-topmost");
        if(Math.Abs(rect.Left-monitor.Monitor.Left)>1||Math.Abs(rect.Top-monitor.Monitor.Top)>1
            ||Math.Abs(rect.Right-monitor.Monitor.Right)>1||Math.Abs(rect.Bottom-monitor.Monitor.Bottom)>1)
            throw new Exception($"Fullscreen does not cover the current monitor: {rect.Left},{rect.Top},{rect.Right},{rect.Bottom} != {monitor.Monitor.Left},{monitor.Monitor.Top},{monitor.Monitor.Right},{monitor.Monitor.Bottom}");
    }

    static void Normal(Window window)
    {
        Pump(window);
        // All bits of the 0x00cb0000 mask must be present in the style read at index -16, which
        // the error text ties to the close, minimize and maximize controls.
        if (FullScreenMode.IsActive(window)||window.WindowStyle!=WindowStyle.SingleBorderWindow
            ||window.ResizeMode!=ResizeMode.CanResize
            ||(WindowBits(new WindowInteropHelper(window).Handle,-16)
                &0x00cb0000)!=0x00cb0000)
            throw new Exception("Restored title bar does not include close/minimize/maximize controls");
        // Either Minimized or Maximized passes, because the minimize scenario calls this while the
        // window is still minimized.
        if(window.WindowState != WindowState.Minimized && window.WindowState != WindowState.Maximized)
            throw new Exception("Leaving full screen should retain a maximized workspace");
    }

    static void Render(Window window,string folder,string name)
    {
        Pump(window);
        // Sizes are rounded up, so an ActualWidth of 1280.4 gives a 1281-pixel bitmap at 96 DPI.
        // File.Create overwrites a snapshot left by an earlier run.
        var bitmap=new RenderTargetBitmap ((int)Math.Ceiling(window.ActualWidth),
            (int)Math.Ceiling(window.ActualHeight),96,96,PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder=new PngBitmapEncoder();
        encoder.Frames.Add (BitmapFrame.Create(bitmap));
        using var stream=File.Create(Path.Combine(folder,name+".png"));
        encoder.Save(stream);
    }

    internal static void Run(Action<string,Action> check,string folder)
    {
        // The Guid in "N" format gives each run its own database file in the folder.
        var store=Bravivia.Core.Store.Create(Path.Combine(folder,"fullscreen-"+Guid.NewGuid().ToString("N")+".db"),"اختبار ملء الشاشة","LBP","admin","FixtureOnly123");
        try
        {
            store.Login("admin","FixtureOnly123",false);
            // Clears a session-off state that an earlier run in this process may have left.
            FullScreenMode.ResetSessionForSmoke();
            var login=new LoginWindow();
            try
            {
                check("Login remains normally maximized with native caption controls before sign-in",()=> {
                    login.Show();
                    Normal(login);
                    // The login window must offer no full-screen button and must leave the session
                    // flag on.
                    if(Children(login).OfType<Button>().Any(b=>AutomationProperties.GetAutomationId(b)=="LoginFullScreen")
                        ||!FullScreenMode.SessionEnabled)
                        throw new Exception("Login should not offer or modify fullscreen mode");
                    Render(login,folder,"88-login-windowed");
                });
            }
            finally
            {
                // Closed even when the check throws, so a failing check does not leave the login
                // window open.
                login.Close();
            }
            var window=new MainWindow(store);
            try
            {
                check("Company opens in true fullscreen after login and covers the current monitor",()=> {
                    // Attached before Show, so the controller waits for SourceInitialized, and
                    // Enter runs because the session is still enabled.
                    FullScreenMode.AttachStartup(window);
                    window.Show();
                    Full(window);
                    Render(window,folder,"88-main-fullscreen");
                });
                // The toggle is found on the appearance settings page. Clicking it must exit full
                // screen and turn the session off, so a second window attached at startup opens in
                // normal chrome. Two more clicks re-enter full screen and leave it again, and the
                // label must follow each change.
                check("Settings exits fullscreen in place and remembers the choice when switching companies",()=> {
                    window.OpenSettingsSection("appearance");
                    Pump(window);
                    var button=FindButton(window,"ToggleFullScreen");
                    Click(button);
                    Normal(window);
                    if(FullScreenMode.SessionEnabled
                        ||!object.Equals(button.Content,"فتح وضع ملء الشاشة"))
                        throw new Exception("Settings exit or session choice stale");
                    var switched=new MainWindow(store);
                    try
                    {
                        FullScreenMode.AttachStartup(switched);
                        switched.Show();
                        Normal(switched);
                    }
                    finally
                    {
                        switched.FinishSmoke();
                    }
                    Click(button);
                    Full(window);
                    if(!object.Equals(button.Content,"إغلاق وضع ملء الشاشة"))
                        throw new Exception("Settings enter action stale");
                    Click(button);
                    Normal(window);
                });
                check("Minimizing fullscreen preserves the desktop and restores normal caption on return",()=> {
                    // Re-enters explicitly, because the previous check ended outside full screen
                    // with the session off.
                    FullScreenMode.Enter(window);
                    Full(window);
                    // Minimizing while active must leave full screen and turn the session off
                    // while the window stays minimized. Setting Normal afterwards must end up
                    // Maximized through the controller's restore-to-maximized path.
                    window.WindowState=WindowState.Minimized;
                    Pump(window);
                    if(window.WindowState!=WindowState.Minimized
                        ||FullScreenMode.SessionEnabled)
                        throw new Exception("Minimize was intercepted or session stayed fullscreen");
                    Normal(window);
                    window.WindowState=WindowState.Normal;
                    Pump(window);
                    Normal(window);
                    if(window.WindowState!=WindowState.Maximized)
                        throw new Exception("Return did not maximize normally");
                });
                check("Fullscreen changes preserve workspace state and leave owned dialogs with normal chrome",()=> {
                    window.Pos();
                    Pump(window);
                    // The page content object is captured so that, after Enter, reference equality
                    // shows the page was not rebuilt.
                    var content=Children(window).OfType<ContentControl>().Single(c=>AutomationProperties.GetAutomationId(c)=="PageContent").Content;
                    FullScreenMode.Enter(window);
                    Full(window);
                    if(content!=Children(window).OfType<ContentControl>().Single(c=>AutomationProperties.GetAutomationId(c)=="PageContent").Content)
                        throw new Exception("Fullscreen rebuilt the current page");
                    // A dialog owned by the full-screen window must keep single-border chrome,
                    // have no active controller and not be Topmost.
                    var dialog=new FormWindow("اختبار نافذة عادية",new[]{new Field("name","الاسم")},_=> {},window);
                    try
                    {
                        dialog.Show();
                        Pump(dialog);
                        if(dialog.WindowStyle!=WindowStyle.SingleBorderWindow
                            ||FullScreenMode.IsActive(dialog)||dialog.Topmost)
                            throw new Exception("Owned dialogs acquired fullscreen mode");
                    }
                    finally
                    {
                        dialog.Close();
                    }
                    // Checked again after the dialog closes, so closing an owned dialog must not
                    // disturb full screen; Exit then ends the sequence in normal chrome.
                    Full(window);
                    FullScreenMode.Exit(window);
                    Normal(window);
                });
            }
            finally
            {
                window.FinishSmoke();
                // Resetting the flag here keeps the session-off choice from the checks out of
                // later code in the process.
                FullScreenMode.ResetSessionForSmoke();
            }
        }
        finally
        {
            store.Dispose();
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct NativeRect { public int Left; public int Top; public int Right; public int Bottom; }

    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Auto)]
    struct MonitorInfo { public int Size; public NativeRect Monitor; public NativeRect Work; public int Flags; }

    [DllImport("user32.dll")]
    static extern bool GetWindowRect(nint window,out NativeRect rect);
    [DllImport("user32.dll")]
    static extern nint MonitorFromWindow(nint window,uint flags);
    [DllImport("user32.dll",CharSet=CharSet.Auto)]
    static extern bool GetMonitorInfo(nint monitor,ref MonitorInfo info);
    /// <summary>
    /// Binds GetWindowLongW under this name; the checks use index -16 to read style bits.
    /// </summary>
    [DllImport("user32.dll",EntryPoint="GetWindowLongW")]
    static extern int WindowBits(nint handle,int index);
}
