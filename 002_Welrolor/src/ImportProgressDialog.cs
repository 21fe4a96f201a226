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
    /// Modal progress window of the site import. Run shows it, runs the import's work inside it
    /// and closes it as soon as the work ends, so Run returns once the work is done.
    /// </summary>
    public class ImportProgressDialog : Dialog
    {
        readonly Eto.Forms.Label _status;
        readonly ProgressBar _bar;
        readonly Button _cancel;
        readonly CancellationTokenSource _cts = new CancellationTokenSource();
        readonly Func<IProgress<ImportProgressInfo>, CancellationToken, Task> _work;
        bool _started;
        bool _succeeded;

        ImportProgressDialog(string title, Func<IProgress<ImportProgressInfo>, CancellationToken, Task> work)
        {
            _work = work;
            Title = title;
            Resizable = false;
            Minimizable = false;
            Maximizable = false;
            ShowInTaskbar = false;
            Width = 440;

            _status = new Eto.Forms.Label { Text = "Preparing...", Wrap = WrapMode.Word };
            _bar = new ProgressBar { MinValue = 0, MaxValue = 1000, Indeterminate = true };
            _cancel = new Button { Text = "Cancel" };
            _cancel.Click += (s, e) =>
            {
                _cancel.Enabled = false;
                _cancel.Text = "Cancelling...";
                _cts.Cancel();
            };

            var layout = new DynamicLayout
            {
                Padding = new Eto.Drawing.Padding(16),
                Spacing = new Eto.Drawing.Size(8, 12)
            };
            layout.AddRow(_status);
            layout.AddRow(_bar);
            layout.AddRow(null, _cancel);
            Content = layout;

            // The work starts once the window is up; closing the window by its X cancels it.
            Shown += (s, e) => RunWork();
            Closing += (s, e) =>
            {
                if (_started && !_cts.IsCancellationRequested)
                    _cts.Cancel();
            };
        }

        /// <summary>
        /// Shows the modal progress window while work runs. True when the work ran to its end;
        /// false when it was cancelled or failed (the failure is written to the command line).
        /// </summary>
        public static bool Run(Window parent, string title, Func<IProgress<ImportProgressInfo>, CancellationToken, Task> work)
        {
            var dialog = new ImportProgressDialog(title, work);
            dialog.ShowModal(parent);
            // A platform that shows the window without raising Shown still runs the work.
            if (!dialog._started)
                dialog.RunWork();
            dialog._cts.Dispose();
            return dialog._succeeded;
        }

        /// <summary>
        /// Runs the work on this thread: its awaits come back here, and progress reports update
        /// the window, while the window's events go on being handled. Closes the window at the end.
        /// </summary>
        void RunWork()
        {
            if (_started) return;
            _started = true;

            var previous = SynchronizationContext.Current;
            var context = new WorkContext();
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                var progress = new Progress<ImportProgressInfo>(ShowProgress);
                Task task;
                try { task = _work(progress, _cts.Token); }
                catch (Exception ex) { task = Task.FromException(ex); }
                context.RunUntilDone(task);

                if (task.Status == TaskStatus.RanToCompletion)
                    _succeeded = true;
                else if (task.IsCanceled || task.Exception?.GetBaseException() is OperationCanceledException)
                    RhinoApp.WriteLine(Title + ": cancelled.");
                else
                    RhinoApp.WriteLine(Title + " failed: " + task.Exception?.GetBaseException().Message);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            Close();
        }

        void ShowProgress(ImportProgressInfo info)
        {
            if (info.Status != null)
                _status.Text = info.Status;
            _bar.Indeterminate = !info.Fraction.HasValue;
            if (info.Fraction.HasValue)
                _bar.Value = (int)Math.Round(Math.Max(0, Math.Min(1, info.Fraction.Value)) * _bar.MaxValue);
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
