using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Tests.Support
{
    /// <summary>
    /// One UI thread with a message loop for the whole run: the library keeps a task factory of the first UI thread it meets.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// The static initializer starts the thread once for the whole run.
        /// </summary>
        private static readonly SynchronizationContext _context = Start();

        private static SynchronizationContext Start()
        {
            // each Navigate holds a pool thread until its load ends; Mono's pool starts with one per core
            ThreadPool.SetMinThreads(16, 16);
            SynchronizationContext context = null;
            var ready = new ManualResetEventSlim();
            // WinForms and the browser control need an STA thread.
            var thread = new Thread(() =>
            {
                // Exceptions on the UI thread are printed instead of ending the message loop.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) => Console.WriteLine(e.Exception);
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                context = SynchronizationContext.Current;
                // The context is captured on the UI thread before the caller is released.
                ready.Set();
                Application.Run();
            });
            // As a background thread it does not keep the process alive after the run.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return context;
        }

        /// <summary>
        /// Runs the body on the UI thread and waits for it, a minute at most
        /// </summary>
        internal static async Task Run(Func<Task> body)
        {
            var done = new TaskCompletionSource<bool>();
            // The async lambda is async void, so its exceptions are caught inside and passed on
            // through done.
            _context.Post(async _ =>
            {
                try
                {
                    await body();
                    done.SetResult(true);
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            }, null);
            // After a timeout the body may still be running on the UI thread.
            if (await Task.WhenAny(done.Task, Task.Delay(60000)) != done.Task)
                throw new TimeoutException("The test's body did not end");
            // This rethrows the body's exception, if any.
            await done.Task;
        }

        /// <summary>
        /// Runs the action under a context that keeps what its async void methods throw
        /// </summary>
        internal static List<Exception> Unhandled(Action action)
        {
            var previous = SynchronizationContext.Current;
            var context = new KeepingContext();
            // Async void methods post their exceptions to the context they started under, so this
            // one receives them.
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                action();
            }
            finally
            {
                // The previous context is put back even if the action throws.
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            return context.Errors;
        }

        private sealed class KeepingContext : SynchronizationContext
        {
            internal List<Exception> Errors { get; } = new List<Exception>();

            public override void Post(SendOrPostCallback d, object state)
            {
                try
                {
                    // Callbacks run inline on the posting thread instead of being queued.
                    d(state);
                }
                catch (Exception ex)
                {
                    Errors.Add(ex);
                }
            }
        }

        /// <summary>
        /// This polls every 20 ms and throws after 15 s by default.
        /// </summary>
        internal static async Task Until(Func<bool> condition, int timeout = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeout)
                    throw new TimeoutException("The condition was not met");
                await Task.Delay(20);
            }
        }
    }
}
