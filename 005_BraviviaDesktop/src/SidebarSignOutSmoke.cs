/*
 * For each of two languages and three roles, builds a throwaway company store, signs in with that
 * role, and opens MainWindow off screen. At a wide size and then a compact size, it checks that
 * the sign-out button is a direct child of the sidebar DockPanel, docked at the bottom, visible,
 * enabled and labelled for the language. It then clicks the button and expects the window to be
 * hidden with SwitchCompany set. Children walks the live visual tree for every lookup, and the
 * language is reset to Arabic whatever the outcome.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Bravivia.Core;

namespace Bravivia.Desktop;

internal static class SidebarSignOutSmoke
{
    /// <summary>
    /// Depth-first, pre-order walk with the root first, built from nested iterators; each call
    /// reads the current tree, so it reflects layout changes.
    /// </summary>
    private static IEnumerable<DependencyObject> Children(DependencyObject root)
    {
        yield return root;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in Children(VisualTreeHelper.GetChild(root, i))) yield return child;
    }

    internal static void Run(Action<string, Action> check, string folder)
    {
        try
        {
            foreach (var language in new[] { "ar", "en" })
            {
                foreach (var role in new[] { "admin", "accountant", "cashier" })
                {
                    check($"Sidebar sign-out is pinned and returns to login for {role} in {language}, compact and wide", () =>
                    {
                        // The language is set before the window is built, so the window is created
                        // under that language.
                        L.SetLanguage(language);
                        // Use an independent minimally-initialized company rather than the app's
                        // global one.
                        using var store = Store.Create(System.IO.Path.Combine(folder, "sidebar-" + Guid.NewGuid() + ".db"), "Sidebar", "USD", "admin", "SidebarSmoke123");
                        store.Login("admin", "SidebarSmoke123", false);
                        // For non-admin roles, the admin creates a "staff" user with that role,
                        // then logs out and back in as staff so the window opens under that role's
                        // session.
                        if (role != "admin")
                        {
                            store.SaveUser(0, "staff", "Staff", "SidebarSmoke123", role, true, null, false);
                            store.Logout();
                            store.Login("staff", "SidebarSmoke123", false);
                        }
                        // Placing the window at -20000 and keeping it out of the taskbar keeps it
                        // off screen while it still lays out normally.
                        var window = new MainWindow(store)
                        {
                            WindowState = WindowState.Normal,
                            WindowStartupLocation = WindowStartupLocation.Manual,
                            Left = -20000,
                            Top = -20000,
                            ShowInTaskbar = false
                        };
                        try
                        {
                            window.Show();
                            // Invoking at ApplicationIdle blocks until higher-priority queued
                            // work, such as the first layout pass, has been processed.
                            window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                            foreach (var size in new[] { new Size(1420, 910), new Size(640, 480) })
                            {
                                window.Width = size.Width; window.Height = size.Height; window.UpdateLayout();
                                // Single throws on zero or several matches, so a missing or
                                // duplicated automation id fails the check.
                                var sidebar = Children(window).OfType<DockPanel>().Single(x => AutomationProperties.GetAutomationId(x) == "Sidebar");
                                // At the compact size the sidebar may be hidden; the toggle's
                                // Click is raised directly rather than through input.
                                if (sidebar.Visibility != Visibility.Visible)
                                    Children(window).OfType<Button>().Single(x => AutomationProperties.GetAutomationId(x) == "ToggleSidebar").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                                window.UpdateLayout();
                                var button = Children(sidebar).OfType<Button>().Single(x => AutomationProperties.GetAutomationId(x) == "SidebarSignOut");
                                if (!ReferenceEquals(button.Parent, sidebar) || DockPanel.GetDock(button) != Dock.Bottom || !button.IsVisible || !button.IsEnabled)
                                    throw new Exception("Sign-out is not fixed outside the menu scroll area.");
                                var position = button.TranslatePoint(new Point(0, 0), sidebar);
                                // The button's top must equal sidebar height minus button height
                                // minus bottom margin, within 2 pixels: for example 900 - 40 - 8
                                // gives an expected Y of 852.
                                if (position.Y < 0 || Math.Abs(sidebar.ActualHeight - position.Y - button.ActualHeight - button.Margin.Bottom) > 2) throw new Exception("Sign-out is clipped or not at the bottom.");
                                if (AutomationProperties.GetName(button) != (language == "en" ? "Sign out" : "تسجيل الخروج")) throw new Exception("Accessible label missing.");
                            }
                            // The button is found again from the window after the loop, with the
                            // window at the compact size.
                            Children(window).OfType<Button>().Single(x => AutomationProperties.GetAutomationId(x) == "SidebarSignOut")
                                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                            if (window.IsVisible || !window.SwitchCompany) throw new Exception("Sign-out did not return control to the login loop.");
                        }
                        finally { if (window.IsVisible) window.FinishSmoke(); }
                    });
                }
            }
        }
        finally { L.SetLanguage("ar"); }
    }
}
