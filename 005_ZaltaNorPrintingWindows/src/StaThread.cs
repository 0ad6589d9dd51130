using System.Windows.Threading;

namespace ZaltaNor.Printing.Windows;

/// <summary>
/// Runs a print job on a dedicated background STA thread, awaited from the caller.
/// Any dispatcher created on that thread is shut down when the job finishes.
/// </summary>
internal static class StaThread {
    public static Task RunAsync(Action action) {
        ArgumentNullException.ThrowIfNull(action);

        // Continuations run asynchronously so the awaiting caller does not resume on the STA
        // thread while it is still shutting down.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        var thread = new Thread(() => {
            Exception? failure = null;
            try {
                action();
            }
            catch (Exception ex) {
                failure = ex;
            }
            finally {
                // Runs before completion is signalled, so the dispatcher is down by the time the
                // caller resumes.
                ShutDownDispatcher();
            }

            if (failure is null) tcs.SetResult();
            else tcs.SetException(failure);
        });

        thread.SetApartmentState(ApartmentState.STA);
        // A background thread does not keep the process alive if a print hangs.
        thread.IsBackground = true;
        thread.Name = "ZaltaNor.PrintSta";
        thread.Start();

        return tcs.Task;
    }

    private static void ShutDownDispatcher() {
        try {
            Dispatcher.FromThread(Thread.CurrentThread)?.InvokeShutdown();
        }
        catch {
            // Already shut down, or never had one: nothing to do.
        }
    }
}
