/*
 * Shows a modal dialog that lists the model's non-hidden render materials as checkboxes, sorted by
 * name, and returns the checked ones if the user confirms. Each row pairs a material with its
 * checkbox. The count label, search filter, Select All, Clear and the final collection all read
 * that one list. Only the OK handler sets confirmed, so any other way of closing returns an empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Render;

namespace Welrolor;

/// <summary>
/// A dialog to choose one or more of the materials already in the Rhino model — the "add to my
/// material library" list. Search filters the rows; Select All / Clear work on them; Cancel is a
/// proper abort (ESC and the close button both land there).
/// </summary>
public static class MaterialPickerDialog
{
	/// <summary>The materials the user checked, in model order; empty if cancelled or none.</summary>
	public static List<RenderMaterial> Pick(RhinoDoc doc)
	{
		List<RenderMaterial> picked = new List<RenderMaterial>();
		if (doc == null)
			return picked;

		var materials = new List<RenderMaterial>();
		foreach (RenderMaterial m in doc.RenderMaterials)
			if (m != null && !m.Hidden)
				materials.Add(m);
		// Sorting ignores case and treats a null name as empty, so unnamed materials come first;
		// the returned list follows this sorted order.
		materials = materials.OrderBy(m => m.Name ?? "", StringComparer.OrdinalIgnoreCase).ToList();

		if (materials.Count == 0)
		{
			RhinoApp.WriteLine("This model has no materials. Create or import one in Rhino's Materials panel first.");
			return picked;
		}

		// ---- rows ------------------------------------------------------------------

		List<(RenderMaterial Material, CheckBox Check)> rows =
			new List<(RenderMaterial Material, CheckBox Check)>();
		Label countLabel = new Label { Text = "0 selected", VerticalAlignment = VerticalAlignment.Center };

		var stack = new StackLayout
		{
			Orientation = Orientation.Vertical,
			Spacing = 2,
			Padding = new Padding(6),
			HorizontalContentAlignment = HorizontalAlignment.Stretch
		};
		foreach (RenderMaterial m in materials)
		{
			var check = new CheckBox { Text = $"{m.Name}    ({MaterialPackage.TypeLabel(m)})" };
			// UpdateCount is a local function declared further down; the lambda can call it
			// because local functions are in scope for the whole method.
			check.CheckedChanged += (_, __) => UpdateCount();
			rows.Add((m, check));
			stack.Items.Add(check);
		}

		void UpdateCount()
		{
			// Eto's Checked is a nullable bool, so comparing with true counts only boxes that are
			// definitely checked.
			countLabel.Text = $"{rows.Count(r => r.Check.Checked == true)} selected";
		}

		// ---- search ----------------------------------------------------------------

		var search = new SearchBox { PlaceholderText = "Search materials" };
		search.TextChanged += (_, __) =>
		{
			// After trimming, an all-space query shows every row; otherwise a row stays visible on
			// a case-insensitive substring match, e.g. "wood" matches "Oak Wood".
			string q = (search.Text ?? "").Trim();
			foreach (var r in rows)
				r.Check.Visible = q.Length == 0
					|| (r.Material.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
		};

		// ---- buttons ---------------------------------------------------------------

		var selectAll = new Button { Text = "Select All" };
		selectAll.Click += (_, __) =>
		{
			// Only visible rows get checked, so Select All acts on the current search results,
			// while Clear also unchecks rows the search has hidden.
			foreach (var r in rows)
				if (r.Check.Visible)
					r.Check.Checked = true;
		};
		var clear = new Button { Text = "Clear" };
		clear.Click += (_, __) =>
		{
			foreach (var r in rows)
				r.Check.Checked = false;
		};

		// ---- dialog ----------------------------------------------------------------

		bool confirmed = false;
		Dialog dlg = null;

		var ok = new Button { Text = "Add to Library" };
		ok.Click += (_, __) =>
		{
			confirmed = true;
			// dlg is still null when this lambda is created, but it is assigned before ShowModal,
			// so it is set by the time a click can arrive.
			dlg.Close();
		};
		var cancel = new Button { Text = "Cancel" };
		cancel.Click += (_, __) => dlg.Close();

		var actions = new DynamicLayout { Spacing = new Size(6, 0) };
		actions.BeginHorizontal();
		actions.Add(selectAll);
		actions.Add(clear);
		actions.Add(countLabel);
		// A null cell with xscale takes up the spare width, pushing Cancel and OK to the right
		// edge.
		actions.Add(null, xscale: true);
		actions.Add(cancel);
		actions.Add(ok);
		actions.EndHorizontal();

		var layout = new DynamicLayout { Padding = new Padding(12), Spacing = new Size(6, 8) };
		layout.BeginVertical();
		layout.Add(new Label { Text = "Pick the materials to add. Textures, bump maps and all settings are packed with each one." });
		layout.Add(search);
		layout.Add(new Scrollable { Content = stack, Border = BorderType.Line, ExpandContentWidth = true }, yscale: true);
		layout.Add(actions);
		layout.EndVertical();

		dlg = new Dialog
		{
			Title = "Add Materials to Library",
			Resizable = true,
			Topmost = true,
			Content = layout,
			Width = 480,
			Height = 540
		};
		dlg.DefaultButton = ok;
		dlg.AbortButton = cancel;

		dlg.Shown += (_, __) =>
		{
			dlg.BringToFront();
			search.Focus();
		};
		dlg.ShowModal();

		// Rows hidden by the search still count if they were checked earlier.
		if (confirmed)
			foreach (var r in rows.Where(r => r.Check.Checked == true))
				picked.Add(r.Material);

		return picked;
	}
}
