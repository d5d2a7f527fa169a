/*
 * Runs one blocking check that calls App.DisposeSynchronizationWorkerAsync while the worker's
 * private "operation" semaphore is held, and requires the release queued on the UI dispatcher to
 * be what frees it. The order of steps matters: the semaphore is taken, the worker is attached to
 * App, the UI release is queued, a watchdog is started, and only then does cleanup begin. While
 * cleanup is pending, a nested DispatcherFrame pumps the UI thread so the queued release can run.
 */
using System.Windows;
using System.Windows.Threading;
using Bravivia.Core;
using Bravivia.Infrastructure;

namespace Bravivia.Desktop;

/// <summary>
/// Blocking smoke of the shutdown path the UI must survive: company cleanup while the
/// worker still owns an operation.
/// </summary>
internal static class ShutdownSmoke
{
    internal static void Run(Action<string, Action> check)
    {
        check("Company cleanup keeps the UI dispatcher responsive for an active worker operation", () =>
        {
            var profile = new DatabaseProfile
            {
                Mode = DatabaseMode.DirectRemote,
                ApiUrl = "https://sync.example",
                SyncPaused = true,
                TenantId = Guid.NewGuid().ToString("N"),
                DeviceId = Guid.NewGuid().ToString("N"),
                Connection = new MySqlConnectionOptions("127.0.0.1", 1, "unused", "unused", "unused", false)
            };
            var worker = new SynchronizationWorker(profile, 1);
            // Hold the active worker-operation lock deterministically.
            var gate = (SemaphoreSlim)typeof(SynchronizationWorker)
                .GetField("operation", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .GetValue(worker)!;
            // Taking the semaphore first makes the worker look busy; if it cannot be acquired
            // within three seconds the check throws instead of running without that precondition.
            if (!gate.Wait(TimeSpan.FromSeconds(3))) throw new Exception("Unable to establish the active-operation precondition.");
            // The static SyncWorker property is set through reflection with a null target, so
            // App's cleanup finds this worker.
            typeof(App).GetProperty("SyncWorker")!.SetValue(null, worker);
            var dispatcher = System.Windows.Application.Current.Dispatcher;
            // The released flag is an int so that Interlocked.Exchange lets only the first of the
            // UI callback or the watchdog call Release; the other sees 1 and skips it.
            int released = 0;
            bool releasedOnUi = false, watchdogUsed = false;
            using var timeout = new CancellationTokenSource();
            try
            {
                // This item runs only when this thread pumps dispatcher messages, so releasedOnUi
                // being true shows the UI thread was not blocked during cleanup.
                dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
                {
                    releasedOnUi = true;
                    if (Interlocked.Exchange(ref released, 1) == 0) gate.Release();
                });
                // The watchdog only releases the synthetic lock if UI cleanup itself is wedged.
                _ = Task.Run(async () =>
                {
                    // Cancelling timeout in the finally block ends this wait early, so a passing
                    // run leaves no later Release behind.
                    try { await Task.Delay(TimeSpan.FromSeconds(3), timeout.Token); }
                    catch (OperationCanceledException) { return; }
                    if (Interlocked.Exchange(ref released, 1) == 0) { watchdogUsed = true; gate.Release(); }
                });

                var cleanup = App.DisposeSynchronizationWorkerAsync();
                if (!cleanup.IsCompleted)
                {
                    var frame = new DispatcherFrame();
                    // The continuation runs on the thread pool and posts frame.Continue = false
                    // back to the dispatcher, which makes PushFrame return once cleanup has
                    // finished.
                    _ = cleanup.ContinueWith(_ => dispatcher.BeginInvoke(() => frame.Continue = false), TaskScheduler.Default);
                    Dispatcher.PushFrame(frame);
                }
                // Any exception from cleanup is rethrown here.
                cleanup.GetAwaiter().GetResult();
                // watchdogUsed means the UI item had not released the semaphore within three
                // seconds.
                if (watchdogUsed || !releasedOnUi) throw new Exception("Company cleanup blocked the active operation's UI continuation.");
                if (App.SyncWorker != null) throw new Exception("Disposed worker remained attached to the application.");
            }
            finally
            {
                timeout.Cancel();
            }
        });
    }
}
