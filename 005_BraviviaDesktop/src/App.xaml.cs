/*
 * Startup for the desktop app: command-line flags choose between an install-preparation run that
 * stops the local MySQL for maintenance, one of three test runs, or the normal interactive loop.
 * In that loop a login dialog supplies a store and an optional database profile, which are
 * published in static properties before the main window runs modally. A hybrid profile also gets a
 * synchronization worker, which is disposed after each session. The loop repeats only when the
 * main window asks to switch company, and errors are appended to a log under the Data folder.
 */
using System.Windows;
using System.IO;
using Bravivia.Core;
using Bravivia.Infrastructure;
namespace Bravivia.Desktop
{
    public partial class App : Application
    {
        public static string Root => AppContext.BaseDirectory;
        public static string Data => Path.Combine(Root, "Data");
        public static bool IsSmoke { get; private set; }
        public static DatabaseProfile? ActiveDatabaseProfile { get; internal set; }
        public static string? ActiveDatabaseProfilePath { get; private set; }
        public static SynchronizationWorker? SyncWorker { get; private set; }
        internal static string? NextCompanyPath { get; set; }
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // IsSmoke is computed first because the localization setup on the next line receives
            // it.
            IsSmoke = e.Args.Contains("--smoke-test") || e.Args.Contains("--benchmark") || e.Args.Contains("--mysql-ui-smoke");
            L.Initialize(IsSmoke);
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(WindowLayout.Loaded));
            // Every path ends in an explicit Shutdown call, so closing the login dialog before the
            // main window exists does not end the application.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            if (e.Args.Contains("--prepare-install"))
            {
                // Exit code 2 means another Bravivia process is running and no maintenance stop
                // was tried; 0 is success and 3 is a failure or the 100-second timeout.
                if (System.Diagnostics.Process.GetProcessesByName("Bravivia").Any(process => process.Id != Environment.ProcessId))
                {
                    Shutdown(2); return;
                }
                try
                {
                    using CancellationTokenSource cancel = new(TimeSpan.FromSeconds(100));
                    await LocalMySql.StopForMaintenanceAsync(cancel.Token);
                    Shutdown(0);
                }
                catch (Exception caught)
                {
                    Log(caught); Shutdown(3);
                }
                return;
            }
            Themes.Apply("blue");
            if (!e.Args.Contains("--mysql-ui-smoke"))
                DispatcherUnhandledException += Unhandled;
            try
            {
                Directory.CreateDirectory(Data);
                // Writing and deleting a uniquely named file proves the Data folder is writable;
                // if it fails, the outer catch shows an error and exits with code 1.
                string probe = Path.Combine(Data, ".write-probe-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "ok"); File.Delete(probe);
                if (e.Args.Contains("--smoke-test")) { Shutdown(Smoke.Run(e.Args)); return; }
                if (e.Args.Contains("--mysql-ui-smoke")) { Shutdown(MySqlUiSmoke.Run(e.Args)); return; }
                if (e.Args.Contains("--benchmark")) { Shutdown(NavigationBenchmark.Run(e.Args)); return; }
                while (true)
                {
                    Themes.Apply("blue");
                    LoginWindow login = new();
                    // The requested company is consumed once, so a later login opens without a
                    // preselection.
                    if (NextCompanyPath is not null) { login.SelectCompany(NextCompanyPath); NextCompanyPath = null; }
                    if (login.ShowDialog() != true) break;
                    // The store is disposed at the end of each iteration, after the
                    // synchronization worker.
                    using var store = login.Store!;
                    ActiveDatabaseProfile = login.Profile;
                    ActiveDatabaseProfilePath = login.Profile is null ? null : login.SelectedCompanyPath;
                    var shell = new MainWindow(store); MainWindow = shell; FullScreenMode.AttachStartup(shell);
                    if (ActiveDatabaseProfile?.Mode == DatabaseMode.Lan) shell.AttachLanRenewal();
                    if (ActiveDatabaseProfile?.Mode == DatabaseMode.Hybrid) SyncWorker = new(ActiveDatabaseProfile, store.User.Id);
                    Exception? shellError = null;
                    // A shell failure is held until the worker is disposed, then rethrown with its
                    // original stack trace.
                    try { shell.ShowDialog(); }
                    catch (Exception caught) { shellError = caught; }
                    await DisposeSynchronizationWorkerAsync();
                    if (shellError is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(shellError).Throw();
                    if (!shell.SwitchCompany) break;
                }
                Shutdown();
            }
            catch (Exception caught)
            {
                Log(caught);
                Bravivia.Desktop.L.Message("تعذر بدء البرنامج. انسخ المجلد إلى مكان يسمح بالكتابة، مثل سطح المكتب.\n" + caught.Message, "ميزان", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }
        internal static async Task DisposeSynchronizationWorkerAsync()
        {
            // Works on a local copy and clears the property only if it still holds that same
            // worker, so a worker assigned meanwhile is kept.
            SynchronizationWorker? worker = SyncWorker; if (worker is null) return;
            try { await worker.DisposeAsync(); }
            finally { if (ReferenceEquals(SyncWorker, worker)) SyncWorker = null; }
        }
        void Unhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Log(e.Exception);
            Bravivia.Desktop.L.Message("تعذر إكمال العملية. لم يتم اعتماد التغييرات غير المكتملة.\n" + e.Exception.Message, "ميزان", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message.
            e.Handled = true;
        }
        public static void Log(Exception e)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(Data, "Logs"));
                // IO and access errors are ignored, so logging never throws from the error
                // handlers that call it.
                File.AppendAllText(Path.Combine(Data, "Logs", "errors.log"), DateTimeOffset.Now + " " + e + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
