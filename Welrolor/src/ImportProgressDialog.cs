using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using Rhino;
using UI;

namespace Welrolor
{
    /// <summary>
    /// Progress window of the site import: the bake's progress window (status, bar, Cancel) stays
    /// up while the import's work runs and closes as soon as the work ends, so Run returns once
    /// the work is done.
    /// </summary>
    public static class ImportProgressDialog
    {
        const int Steps = 1000;

        /// <summary>
        /// Shows the progress window while work runs. True when the work ran to its end;
        /// false when it was cancelled or failed (the failure is written to the command line).
        /// </summary>
        public static bool Run(Window parent, string title, Func<IProgress<ImportProgressInfo>, CancellationToken, Task> work)
        {
            var dialog = new BakeProgressDialog(title) { Owner = parent };
            dialog.SetMaximum(Steps);
            dialog.SetIndeterminate(true);
            dialog.Show();

            // The work runs on this thread: its awaits come back here, and progress reports update
            // the window, while the window's events go on being handled.
            var previous = SynchronizationContext.Current;
            var context = new WorkContext();
            SynchronizationContext.SetSynchronizationContext(context);
            Task task;
            try
            {
                var progress = new Progress<ImportProgressInfo>(info =>
                {
                    dialog.SetIndeterminate(!info.Fraction.HasValue);
                    dialog.Report((int)Math.Round(Math.Max(0, Math.Min(1, info.Fraction ?? 0)) * Steps), info.Status);
                });
                try { task = work(progress, dialog.Token); }
                catch (Exception ex) { task = Task.FromException(ex); }
                context.RunUntilDone(task);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
                dialog.Finish();
            }

            if (task.Status == TaskStatus.RanToCompletion)
                return true;
            if (task.IsCanceled || task.Exception?.GetBaseException() is OperationCanceledException)
                RhinoApp.WriteLine(title + ": cancelled.");
            else
                RhinoApp.WriteLine(title + " failed: " + task.Exception?.GetBaseException().Message);
            return false;
        }

        /// <summary>Queues the work's continuations and progress reports for the thread that runs it.</summary>
        sealed class WorkContext : SynchronizationContext
        {
            readonly BlockingCollection<Tuple<SendOrPostCallback, object>> _queue = new BlockingCollection<Tuple<SendOrPostCallback, object>>();

            public override void Post(SendOrPostCallback d, object state) => _queue.Add(Tuple.Create(d, state));

            public void RunUntilDone(Task task)
            {
                while (!task.IsCompleted || _queue.Count > 0)
                {
                    if (_queue.TryTake(out var item, 15))
                        item.Item1(item.Item2);
                    // Lets the window repaint and its Cancel button respond.
                    Application.Instance.RunIteration();
                }
            }
        }
    }
}
