/*
 * A single help window, shared by every caller, for picking a stair code. Show creates the
 * instance on first use, and Open either reuses a live form (reselects, refreshes, brings it
 * forward) or builds a new one. The form's Closed handler and Close() both drop the form reference
 * so the next Show rebuilds it. Changing the selection writes the code key onto the stair,
 * invalidates the stair HUD and queues a viewport redraw. Refresh then rebuilds the report text
 * from the selected code and the stair's current schedule.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace Welrolor
{
    // A small help window listing each jurisdiction's stair and landing rules. It drives the Stair being edited:
    // choosing a jurisdiction makes it the stair's own code, and "Use these figures" writes the riser, run, flight
    // and landing targets from it.
    internal sealed class StairCodeWindow
    {
        private static StairCodeWindow _instance;

        private Form _form;
        private ListBox _list;
        private TextArea _text;
        private Button _apply;
        private Stair _stair;

        public static void Show(Stair stair)
        {
            if (_instance == null) _instance = new StairCodeWindow();
            _instance.Open(stair);
        }

        public static void Close()
        {
            if (_instance == null) return;
            try { _instance._form?.Close(); } catch { }
            _instance._form = null;
        }

        private void Open(Stair stair)
        {
            _stair = stair;

            if (_form != null)
            {
                // A null stair falls back to the "landscape-external" entry; Select turns an index
                // outside the list (such as -1 from a missing key) into 0.
                Select(StairCodes.IndexOf(stair != null ? stair.CodeKey : "landscape-external"));
                Refresh();
                try { _form.BringToFront(); } catch { }
                return;
            }

            _list = new ListBox { Width = 230 };
            for (int i = 0; i < StairCodes.All.Count; i++)
                _list.Items.Add(new ListItem { Text = StairCodes.All[i].ToString() });
            _list.SelectedIndexChanged += OnSelectionChanged;

            _text = new TextArea { ReadOnly = true, Wrap = false, Width = 560, Height = 430 };
            try { _text.Font = Fonts.Monospace(8.5f); } catch { }

            _apply = new Button { Text = "Use these figures" };
            _apply.ToolTip = "Sets the stair's target riser, run, flight limit and landing length to the middle of this document's range.";
            _apply.Click += OnApply;

            var close = new Button { Text = "Close" };
            close.Click += (s, e) => Close();

            var buttons = new DynamicLayout { Spacing = new Size(6, 6) };
            buttons.BeginHorizontal();
            buttons.Add(null, true);
            buttons.Add(_apply);
            buttons.Add(close);
            buttons.EndHorizontal();

            var panel = new DynamicLayout { Padding = new Padding(10), Spacing = new Size(10, 8) };
            panel.BeginHorizontal();
            panel.Add(_list, false, true);
            panel.Add(_text, true, true);
            panel.EndHorizontal();
            panel.Add(buttons);

            _form = new Form
            {
                Title = "Welrolor - stair dimensions by jurisdiction",
                Content = panel,
                Resizable = true,
                ClientSize = new Size(830, 500),
            };
            // Clearing the reference on close makes the next Show build a fresh form rather than
            // reuse a disposed one.
            _form.Closed += (s, e) => _form = null;

            // Owner and Topmost are best effort, so a failure here still lets the window open.
            try { _form.Owner = RhinoEtoApp.MainWindow; _form.Topmost = true; } catch { }

            Select(StairCodes.IndexOf(stair != null ? stair.CodeKey : "landscape-external"));
            Refresh();

            try { _form.Show(); }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Welrolor: could not open the stair code window - {ex.Message}");
                // After a failed Show the form is dropped so a later call tries again from
                // scratch.
                _form = null;
            }
        }

        private void Select(int index)
        {
            if (_list == null) return;
            if (index < 0 || index >= _list.Items.Count) index = 0;
            _list.SelectedIndex = index;
        }

        private StairCode Current
        {
            get
            {
                // With no list or no selection (SelectedIndex -1) the first code is used, so
                // Current never returns an out-of-range entry.
                int i = _list?.SelectedIndex ?? 0;
                if (i < 0 || i >= StairCodes.All.Count) i = 0;
                return StairCodes.All[i];
            }
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
            var code = Current;
            if (_stair != null && code != null)
            {
                _stair.CodeKey = code.Key;
                StairHud.Invalidate();
                WelrolorEditMode.QueueRedraw();
            }
            Refresh();
        }

        private void Refresh()
        {
            if (_text == null) return;
            // Without a stair the schedule is null, and the report is built from the code alone.
            var schedule = _stair?.CurrentSchedule;
            _text.Text = StairCodes.BuildReport(Current, schedule);
            // Applying needs a stair to write to, so the button is disabled when the window was
            // opened without one.
            if (_apply != null) _apply.Enabled = _stair != null;
        }

        private void OnApply(object sender, EventArgs e)
        {
            if (_stair == null) return;
            // The HUD and viewport are refreshed after applying, and the report is rebuilt so it
            // shows the new targets.
            _stair.ApplyCode(Current);
            StairHud.Invalidate();
            WelrolorEditMode.QueueRedraw();
            Refresh();
        }
    }
}
