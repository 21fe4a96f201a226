/*
 * Shows a fixed-size, always-on-top progress window owned by Rhino's main Eto window, driven by
 * SetMaximum or SetIndeterminate, then repeated Report calls, then Finish. Report pumps one Eto
 * message-loop iteration so the window can handle clicks while the work runs. The Cancel button
 * and the window's close button both cancel one shared CancellationTokenSource, exposed through
 * Token and IsCancelled.
 */
using System.Threading;
using Eto.Forms;
using Rhino;

namespace UI
{
    public class BakeProgressDialog : Form
    {
        readonly ProgressBar _bar;
        Eto.Forms.Label _status;
        readonly Button _cancel;
        readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Set only by Finish, so later Report and Finish calls do nothing and the Closing handler
        /// does not cancel a close that Finish started.
        /// </summary>
        bool _closed;

        public CancellationToken Token => _cts.Token;
        public bool IsCancelled => _cts.IsCancellationRequested;

        public BakeProgressDialog(string title = "Baking terrain")
        {
            Title = title;
            Resizable = false;
            Minimizable = false;
            Maximizable = false;
            ShowInTaskbar = false;
            Topmost = true;
            Width = 440;

            Owner = Rhino.UI.RhinoEtoApp.MainWindow;
            
            _status = new Eto.Forms.Label { Text = "Preparing...", Wrap = WrapMode.Word };
            _bar = new ProgressBar { MinValue = 0, MaxValue = 100, Value = 0 };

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

            // X-button cancels without waiting for a progress check.
            Closing += (s, e) =>
            {
                if (!_closed && !_cts.IsCancellationRequested)
                    _cts.Cancel();
            };
        }

        public void SetMaximum(int max)
        {
            // A zero or negative count is raised to 1, so SetMaximum(0) gives MaxValue 1.
            _bar.MaxValue = System.Math.Max(1, max);
            _bar.Indeterminate = false;
        }

        public void SetIndeterminate(bool on)
        {
            _bar.Indeterminate = on;
        }

        /// <summary>Progress report. Pumps the UI so the window stays responsive.</summary>
        public void Report(int value, string message = null)
        {
            if (_closed) return;

            // Values above the maximum are capped, so Report(150) with MaxValue 100 shows 100; a
            // null message keeps the old text.
            _bar.Value = System.Math.Min(value, _bar.MaxValue);
            if (message != null) _status.Text = message;

            Application.Instance.RunIteration();
        }

        public void Finish()
        {
            if (_closed) return;

            _closed = true;
            Close();
            _cts.Dispose();
        }
    }
}
