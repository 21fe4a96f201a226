/*
 * Runs a Rhino command that opens a popup for building a railing preset from sweep profiles and
 * arrayed objects, previews it through a RailingEditSession, and saves the finished railing to the
 * custom asset library. RunCommand snapshots the shared RailingPresetsCollection to a temp JSON
 * file, builds the popup, picks or creates the preset to edit, then begins the session with
 * callbacks that restore that snapshot when the session ends. The left panel lists the active
 * preset's sweeps and arrays. UpdatePropertyLayout rebuilds the right panel for whichever sweep or
 * array is active and wires its bindings so edits refresh the preview. Commit bakes along the
 * session's guide curve, captures a thumbnail, serializes the preset, and either overwrites the
 * asset being edited or creates a new one. The popup's Closing handler always calls End(commit:
 * false) and unhooks document events, and its Closed handler opens the asset library command.
 */
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using System;
using System.IO;
using System.Linq;
using Welrolor.AssetLibrary;
using UI;
using Window = Eto.Forms.Window;

namespace Welrolor
{
	/// <summary>
	/// Rhino command styles: Hidden keeps the command out of the command list and autocomplete,
	/// Transparent lets it run while another command is active, and DoNotRepeat stops Enter from
	/// running it again.
	/// </summary>
	[CommandStyle(Style.Hidden | Style.Transparent | Style.DoNotRepeat)]
	public class Welrolor_RailingBuilder : Rhino.Commands.Command
	{
		/// <summary>
		/// Set by the constructor. Rhino constructs one instance of each command class when the
		/// plug-in loads, so this property holds that single instance.
		/// </summary>
		public static Welrolor_RailingBuilder Instance { get; private set; }

		/// <summary>
		/// The current editor window. CreatePopup replaces it after closing any earlier one, and
		/// the name prompt uses it as its owner so the dialog stays above it.
		/// </summary>
		public UI.Popup           Popup;
		/// <summary>
		/// The preset seen by the last ResetBuilder call. ResetBuilder compares the incoming preset
		/// against it so that the panels are rebuilt only when the preset actually changes.
		/// </summary>
		private RailingPreset     _previousActiveTag;

		// When opened from 'Add To Library > Railing', points at the existing custom asset being
		// edited. Commit then overwrites that asset's saved geometry JSON instead of creating a new
		// asset. Taken from the bridge (and cleared there) when the dialog starts.
		private AssetLibrary.Asset _editAsset;

		/// <summary>
		/// The right-hand panel. UpdatePropertyLayout swaps its Content for the active sweep's or
		/// array's controls, or sets it to null when nothing is active.
		/// </summary>
		private Eto.Forms.Panel   _propertyPanel = new Eto.Forms.Panel();
		/// <summary>
		/// The left-hand panel. UpdateBuilderLayout replaces its Content with the add buttons and
		/// the sweep and array lists on every call.
		/// </summary>
		private Eto.Forms.Panel   _builderPanel = new Eto.Forms.Panel();
		// Edit session state for the railing editor.
		private RailingEditSession _editSession = new RailingEditSession();

		/// <summary>
		/// Recomputed on each access from the shared collection: it is the first preset whose
		/// Selected.Active flag is true, or null when none is selected. It is separate from the
		/// static RailingPreset.ActiveRailingPreset, which several handlers below use directly.
		/// </summary>
		public RailingPreset ActiveRailingPreset => Runtime.ShapeData.RailingPresetsCollection.Cast<RailingPreset>().Where(x => x.Selected.Active == true).FirstOrDefault();

		/// <summary>
		/// Height of both side panels. The popup's client height adds 80 for padding and the
		/// footer, giving 380 + 80 = 460.
		/// </summary>
		private int _popupHeight = 380;
		private int _presetPanelHeight = 150;
		private int _builderPanelHeight = 210;

		//PopUp Layout constants
		private int _rightLayoutWidth = 350;
		/// <summary>
		/// Width of the builder list panel. Together with _rightLayoutWidth and 30 of margins it
		/// sets the popup width: 160 + 350 + 30 = 540.
		/// </summary>
		private int _leftLayoutWidth = 160;
		/// <summary>
		/// Subtracted, together with a further 12, from the property width to size the wide
		/// property buttons: 350 - 80 - 12 = 258.
		/// </summary>
		private int _rightLayoutSpacingWidth = 80;
		/// <summary>
		/// Fixed width of the right-aligned labels in front of each slider, so every slider starts
		/// at the same x position.
		/// </summary>
		private int _rightLayoutLabelWidth = 60;

		public Welrolor_RailingBuilder() => Instance = this;

		/// <summary>
		/// The command name equals the class name, so this command is run by typing or scripting
		/// that name.
		/// </summary>
		public override string EnglishName => nameof(Welrolor_RailingBuilder);

		/// <summary>
		/// Returns Success as soon as the popup is shown. All later editing, committing and
		/// cancelling happens in the popup's handlers after the command has already returned.
		/// Returns Cancel when the license check fails or when the preset collection is missing.
		/// </summary>
		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			// Without a license the command ends before any UI or shared state is touched.
			if (!ShapePlugin.LicenseCheck) { return Result.Cancel; }

			// One-time setup of the shared UI settings. It records the Rhino main window, its
			// "MDIClient" child window (the viewport area) and a callback that returns focus to
			// the main window. The flag stops this setup from repeating on later runs.
			if (!Interface.UIInitiated)
			{
				UI.Settings.Instance.General.MainWindowHandle = RhinoApp.MainWindowHandle();
				UI.Settings.Instance.General.MainWindow = new System.Windows.Win32Window(UI.Settings.Instance.General.MainWindowHandle);
				var viewportWindowHandle = global::Win32Helpers.FindChildWindow(RhinoApp.MainWindowHandle(), "MDIClient");
				UI.Settings.Instance.General.ViewportWindow = new System.Windows.Win32Window(viewportWindowHandle);
				UI.Settings.Instance.General.ViewportWindowHandle = viewportWindowHandle;
				UI.Settings.Instance.Events.FocusToMainWindow = new System.Action(() => { RhinoApp.SetFocusToMainWindow(); });
				Interface.UIInitiated = true;
			}

			// Checked before FreezeAllDraggableLayoutSelection, so an early Cancel never leaves a
			// freeze in place without the matching EndFreeze in Popup_Closing.
			if (Runtime.ShapeData.RailingPresetsCollection == null) { return Result.Cancel; }
			// Stays frozen for the life of the popup; Popup_Closing ends the freeze.
			Interface.FreezeAllDraggableLayoutSelection();

			// Snapshot the incoming preset collection BEFORE the edit session (and therefore before
			// the AddPreset default-seeding below) runs. The session's callbacks restore this state
			// verbatim when the session ends.
			var presetSnapshotPath = CreatePresetSnapshot();

			// Build and show the popup before the session is created.
			CreatePopup();

			// Pick what the editor opens with:
			//   • pending library asset (from 'Add To Library > Railing') -> load it and select it;
			//   • an existing active railing -> select its preset;
			//   • otherwise the first preset, or a new default preset when there is none.
			_editAsset            = Welrolor_RailingBuilderBridge.PendingEditAsset;
			// The bridge's pending asset is consumed once. Clearing it here means a later plain
			// run of the command opens normally instead of editing the same asset again.
			Welrolor_RailingBuilderBridge.PendingEditAsset = null;

			if (_editAsset != null)
			{
				// A null result covers both a missing geometry file and JSON that fails to
				// deserialize.
				var loaded = LoadRailingAssetPreset(_editAsset);
				if (loaded != null)
				{
					// The loaded preset is appended to the live collection. The snapshot taken
					// above does not contain it, so the session callbacks restore the collection
					// without it.
					Runtime.ShapeData.RailingPresetsCollection.Add(loaded);
					// A deserialized preset lacks its runtime handlers. This call hooks them
					// again, the same way RestorePresetSnapshot does for restored presets.
					loaded.InitiateEventsAndBoundaries();
					// Selecting the preset makes it active, so the following UpdateBuilderLayout
					// lists its sweeps and arrays.
					loaded.Select(false);
					UpdateBuilderLayout();
				}
				else
				{
					// Couldn't load the asset — fall back to a new preset.
					_editAsset = null;
					// With _editAsset cleared, a later commit prompts for a name and creates a new
					// asset instead of updating the one that failed to load.
					AddPreset();
				}
			}
			else if (FeatureBase.ActiveFeature is Railing r)
			{
				// Reuses the preset of the railing feature currently active in the model, set
				// through the static property.
				RailingPreset.ActiveRailingPreset = r.SelectedPreset;
				UpdateBuilderLayout();
			}
			else if (Runtime.ShapeData.RailingPresetsCollection.Count > 0)
			{
				((RailingPreset)Runtime.ShapeData.RailingPresetsCollection[0]).Select(false);
				// Existing presets but no active railing: the first preset in the collection is
				// selected.
				UpdateBuilderLayout();
			}
			else
			{
				// Empty collection: seed a new preset with one default sweep and one default
				// array.
				AddPreset();
			}

			// Both callbacks restore the incoming preset state when the session ends.
			_editSession.Begin(doc,
				onCommit: () => RestorePresetSnapshot(presetSnapshotPath),
				onCancel: () => RestorePresetSnapshot(presetSnapshotPath));

			// First preview draw, made once the session exists so RefreshPreview has a session to
			// draw into.
			UpdateDisplay(true);

			return Result.Success;
		}

		/// <summary>
		/// Finish the railing edit: build the railing along the guide curve, capture a thumbnail,
		/// then save JSON + thumbnail into the custom asset library (or update the edited asset).
		/// Returns true only on a successful save.
		/// </summary>
		private bool CommitRailingToAsset()
		{
			// Uses the active Rhino document rather than the one passed to RunCommand.
			var doc = RhinoDoc.ActiveDoc;
			if (doc == null) return false;

			// Uses the static active preset, the same one that the rotate and replace buttons
			// notify after their edits.
			var preset = RailingPreset.ActiveRailingPreset;
			if (preset == null) { RhinoApp.WriteLine("No railing to commit."); return false; }

			// The guide curve comes from the edit session; without it there is nothing to bake
			// along.
			var guide = _editSession.GuideCurve;
			if (guide == null) { RhinoApp.WriteLine("No guide curve."); return false; }

			// Build the railing geometry with redraw suppressed.
			doc.Views.RedrawEnabled = false;
			// Declared outside the try block so the ids returned by the bake stay in scope after
			// the finally block runs.
			System.Collections.Generic.List<Guid> ids;
			try
			{
				// Bake adds the railing objects to the document and returns their ids. The finally
				// block below turns redraw back on and redraws once, even when Bake throws.
				ids = RailingBake.Bake(doc, preset, guide);
			}
			catch (Exception ex)
			{
				RhinoApp.WriteLine($"Railing build failed: {ex.Message}");
				return false;
			}
			finally
			{
				doc.Views.RedrawEnabled = true;
				doc.Views.Redraw();
			}

			// Returns false with an empty result; nothing has been saved and no prompt has been
			// shown.
			if (ids == null || ids.Count == 0) { RhinoApp.WriteLine("Railing produced no geometry to save."); return false; }

			// Name: edit-library → stored name; otherwise prompt with a default.
			string name;
			// Editing an asset keeps its stored name and skips the prompt. A new asset asks for a
			// name, with "Railing" as the default.
			if (_editAsset != null) name = _editAsset.Name;
			else
			{
				// Cancelling the prompt deletes the baked objects again, leaving the document as
				// it was before the commit.
				if (!PromptRailingName("Railing", out name)) { CleanupIds(doc, ids); return false; }
				// A blank or whitespace-only entry falls back to "Railing".
				if (string.IsNullOrWhiteSpace(name)) name = "Railing";
			}

			string json;
			// The serialized preset becomes the asset's geometry file, which
			// LoadRailingAssetPreset later reads back with RailingSerialization.Deserialize.
			try { json = RailingSerialization.Serialize(preset); }
			catch (Exception ex) { RhinoApp.WriteLine("Railing serialize failed: " + ex.Message); CleanupIds(doc, ids); return false; }
			// Both a thrown exception and an empty result remove the baked objects before
			// returning false.
			if (string.IsNullOrEmpty(json)) { CleanupIds(doc, ids); return false; }

			// Work in a temp folder that is removed in finally. Hide the overlay HUD so it
			// doesn't pollute the thumbnail; restore it afterwards.
			var tempDir = Path.Combine(Path.GetTempPath(), "Welrolor_RailingAsset", Guid.NewGuid().ToString("N"));
			// For example <temp>\Welrolor_RailingAsset\<32 hex digits>\thumb.png. The "N" Guid
			// format gives each commit its own folder, so files left from an earlier commit never
			// collide with this one.
			var thumbPath = Path.Combine(tempDir, "thumb.png");

			try
			{
				Directory.CreateDirectory(tempDir);

				// The inner finally turns the HUD back on even if Capture throws. The outer catch
				// then reports that failure and returns false.
				_editSession.SetHudVisible(false);
				bool thumbOk;
				// A false thumbOk only replaces the thumbnail path with null below; the save still
				// goes ahead without an image.
				try { thumbOk = RailingThumbnail.Capture(doc, ids, thumbPath); }
				finally { _editSession.SetHudVisible(true); }

				// Edit mode: overwrite the edited custom asset's saved geometry (and thumbnail);
				// otherwise, or when that update fails, create a new asset.
				if (_editAsset != null && UpdateExistingRailingAsset(_editAsset, name, json, thumbOk ? thumbPath : null))
				{
					RhinoApp.WriteLine("Railing '" + name + "' updated.");
				}
				else
				{
					// New-asset path: the JSON is written to disk because CreateAsset takes file
					// paths, not contents.
					var jsonPath = Path.Combine(tempDir, "preset.json");
					File.WriteAllText(jsonPath, json);

					// Creates one variant tuple (name, thumbnail path or null, JSON path) with
					// category "Uncategorised" and no tags. The finally block deletes the temp
					// folder right after this, so CreateAsset must be finished with both files by
					// the time it returns.
					AssetLibrary.AssetStore.Custom.CreateAsset(
						name, "Uncategorised", new System.Collections.Generic.List<string>(),
						new[] { (name, (thumbOk ? thumbPath : null), jsonPath) });
					RhinoApp.WriteLine("Railing '" + name + "' saved to the custom asset library.");
				}
				// A true result tells the Commit button to end the session with commit and close
				// the popup.
				return true;
			}
			catch (Exception ex) { RhinoApp.WriteLine("Railing commit failed: " + ex.Message); return false; }
			finally
			{
				// Errors while deleting the temp folder are swallowed, so they never change the
				// result already being returned.
				try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true); } catch { }
			}
		}

		/// <summary>
		/// Overwrite an existing custom railing asset's geometry file (and replace its thumbnail) with
		/// the edited JSON, then persist the library.
		/// Returns false if metadata is missing or the write fails.
		/// </summary>
		private bool UpdateExistingRailingAsset(AssetLibrary.Asset asset, string name, string json, string pngPath)
		{
			// Only the first variant is updated. A missing variant, folder or geometry file name
			// returns false, and the caller then creates a new asset instead.
			var variant = asset?.Variants?.FirstOrDefault();
			if (variant == null || string.IsNullOrEmpty(asset.FolderPath)
				|| string.IsNullOrEmpty(variant.GeometryFile))
				return false;
			try
			{
				// Overwrites the existing geometry file in place inside the asset's folder.
				var jsonPath = Path.Combine(asset.FolderPath, variant.GeometryFile);
				File.WriteAllText(jsonPath, json);

				// When there is no captured thumbnail, the old image and its file name are left
				// untouched.
				if (!string.IsNullOrEmpty(pngPath) && File.Exists(pngPath))
				{
					if (string.IsNullOrEmpty(variant.ThumbnailFile))
						variant.ThumbnailFile = "thumb_0.png";                  // keep the existing thumb_<i> naming
					// overwrite: true replaces the previous image under the same file name.
					File.Copy(pngPath, Path.Combine(asset.FolderPath, variant.ThumbnailFile), overwrite: true);
				}

				// In edit mode, name is the asset's own stored name, so these assignments keep the
				// asset name and its block definition name in step.
				asset.Name = name;
				variant.BlockDefinitionName = name;
				// Persists the library metadata, including any ThumbnailFile name assigned just
				// above.
				AssetLibrary.AssetStore.Custom.Save();
				return true;
			}
			catch (Exception ex) { RhinoApp.WriteLine("Railing asset update failed: " + ex.Message); return false; }
		}

		// Delete ids from the doc with redraw suppressed, redrawing once at the end.
		private static void CleanupIds(RhinoDoc doc, System.Collections.Generic.IEnumerable<Guid> ids)
		{
			// Null input is a no-op, which lets callers pass whatever they hold without checking
			// it first.
			if (doc == null || ids == null) return;
			doc.Views.RedrawEnabled = false;
			// Each delete has its own catch, so one id that fails to delete does not stop the
			// others; quiet: true suppresses Rhino's warning messages.
			try { foreach (var id in ids) { try { doc.Objects.Delete(id, quiet: true); } catch { } } }
			finally { doc.Views.RedrawEnabled = true; doc.Views.Redraw(); }
		}

		/// <summary>
		/// Small parented name prompt. Returns false when cancelled.
		/// </summary>
		private bool PromptRailingName(string initial, out string name)
		{
			// The out value is assigned on every path, including cancel, so callers must decide by
			// the returned bool and not by the name.
			name = string.IsNullOrEmpty(initial) ? "Railing" : initial;

			var box = new Eto.Forms.TextBox { Text = name, Width = 240 };
			// Pre-selected so that typing replaces the default text instead of appending to it.
			box.SelectAll();

			var okButton = new Button { Text = "Save" };
			var cancelButton = new Button { Text = "Cancel" };

			var layout = new DynamicLayout { Padding = new Padding(12), Spacing = new Size(6, 8) };
			layout.BeginVertical();
			layout.Add(new Eto.Forms.Label { Text = "Railing name:" });
			layout.Add(box);
			var buttons = new DynamicLayout { Spacing = new Size(6, 0) };
			buttons.BeginHorizontal();
			buttons.Add(null, true);        // growable spacer pushes the buttons to the right
			buttons.Add(cancelButton);
			buttons.Add(okButton);
			buttons.EndHorizontal();
			layout.Add(buttons);
			layout.EndVertical();

			// DefaultButton makes Enter act as Save, and AbortButton makes Escape act as Cancel.
			var dlg = new Dialog
			{
				Title = "Save Railing",
				Resizable = false,
				Content = layout,
				DefaultButton = okButton,
				AbortButton = cancelButton,
			};

			// Stays false when the dialog is closed with the title-bar button, so that case counts
			// as a cancel.
			bool confirmed = false;
			string captured = name;

			// The text is read at click time. Blank input is not rejected here; the caller
			// replaces it with "Railing".
			okButton.Click += (s, e) => { captured = box.Text; confirmed = true; dlg.Close(); };
			cancelButton.Click += (s, e) => { confirmed = false; dlg.Close(); };

			// Runs after the dialog appears, so the focus call puts the caret in the text box
			// instead of on a button.
			dlg.Shown += (s, e) =>
			{
				dlg.BringToFront();
				box.Focus();
			};

			// ShowModal blocks until one of the handlers calls Close. Owning the dialog by Popup
			// keeps it above the topmost editor window.
			dlg.ShowModal(Popup);
			name = captured;
			return confirmed;
		}

		/// <summary>
		/// Load a custom library railing asset into a live, in-memory RailingPreset for the editor.
		/// Reads the asset's geometry JSON; returns null if the file is missing or invalid.
		/// </summary>
		private RailingPreset LoadRailingAssetPreset(AssetLibrary.Asset asset)
		{
			// Only the first variant's GeometryFile is used. A missing variant, file name or
			// folder all leave fullPath null.
			var variant = asset?.Variants?.FirstOrDefault();
			var jsonFile = variant?.GeometryFile;
			var fullPath = jsonFile != null && asset.FolderPath != null
				? Path.Combine(asset.FolderPath, jsonFile) : null;
			if (fullPath == null || !File.Exists(fullPath))
			{
				RhinoApp.WriteLine("Railing asset file missing.");
				return null;
			}
			try
			{
				// Deserialize may still return null; the caller treats that the same as a failed
				// load.
				return RailingSerialization.Deserialize(File.ReadAllText(fullPath));
			}
			catch (Exception ex)
			{
				RhinoApp.WriteLine("Railing asset load failed: " + ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Replace the preset collection with the state captured by CreatePresetSnapshot
		/// (invoked by the edit session when it ends). After restore each preset is re-hooked via
		/// InitiateEventsAndBoundaries. The file is deleted whether or not the restore succeeds.
		/// </summary>
		private void RestorePresetSnapshot(string path)
		{
			// A failed snapshot arrives here as a null path, so nothing is restored and the
			// collection keeps whatever the editor left in it.
			if (string.IsNullOrEmpty(path)) return;
			if (!File.Exists(path)) return;
			try
			{
				// The file is parsed before the collection is cleared, so a corrupt file throws
				// here and leaves the current collection untouched.
				var presets = JsonConvert.DeserializeObject<System.Collections.ObjectModel.ObservableCollection<object>>(
					File.ReadAllText(path), _snapSettings);

				// Cleared in place rather than replaced, so the shared collection instance stays
				// the same object.
				Runtime.ShapeData.RailingPresetsCollection.Clear();
				// A file holding JSON null leaves the collection empty after the Clear.
				if (presets != null)
				{
					foreach (var item in presets)
					{
						// Items that do not come back as RailingPreset are dropped silently.
						if (!(item is RailingPreset p)) continue;
						p.InitiateEventsAndBoundaries();        // re-hook the non-serialized render handlers
						Runtime.ShapeData.RailingPresetsCollection.Add(p);
					}
				}
			}
			catch (Exception ex)
			{
				RhinoApp.WriteLine("Welrolor_RailingBuilder: restore failed: " + ex.Message);
			}
			finally
			{
				// The snapshot is used at most once; the file is deleted after both a successful
				// and a failed restore.
				TryDeleteFile(path);
			}
		}

		// Serializer for preset snapshots. TypeNameHandling.Auto writes $type where the collection
		// declares `object`, so deserialization reconstructs the concrete RailingPreset.
		private static readonly JsonSerializerSettings _snapSettings = new JsonSerializerSettings
		{
			TypeNameHandling        = TypeNameHandling.Auto,
			ObjectCreationHandling  = ObjectCreationHandling.Replace,
		};

		/// <summary>
		/// Snapshot the incoming RailingPresetsCollection to a temp file BEFORE the editor seeds it
		/// with defaults. Returns the temp file path, or null on failure.
		/// </summary>
		private string CreatePresetSnapshot()
		{
			try
			{
				// Each run gets a unique file name, so one session's snapshot is never overwritten
				// by another.
				var path = Path.Combine(Path.GetTempPath(), "welrolor_railing_snapshot_" + Guid.NewGuid().ToString("N") + ".json");
				// Written with the same settings as the restore, so the $type hints round-trip and
				// each item comes back as a RailingPreset.
				var json = JsonConvert.SerializeObject(Runtime.ShapeData.RailingPresetsCollection, Formatting.None, _snapSettings);
				File.WriteAllText(path, json);
				return path;
			}
			catch (Exception ex)
			{
				RhinoApp.WriteLine("Welrolor_RailingBuilder: snapshot failed: " + ex.Message);
				return null;
			}
		}

		// Deletes a snapshot that is no longer needed.
		private void DiscardPresetSnapshot(string path) => TryDeleteFile(path);

		/// <summary>
		/// The existence check avoids an exception for a file that is already gone, and any other
		/// error is swallowed.
		/// </summary>
		private void TryDeleteFile(string path)
		{
			try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
			catch { /* temp cleanup only — never fatal */ }
		}

		/// <summary>
		/// Public entry point for switching the editor to presetTag. It always selects the preset,
		/// but rebuilds the panels and redraws only when the preset differs from the last one
		/// handled here. For example, two calls with the same preset select it twice but rebuild
		/// only once.
		/// </summary>
		public void ResetBuilder(RailingPreset presetTag)
		{
			// Compares by reference against the preset recorded at the end of the previous call.
			var tagChanged = presetTag == _previousActiveTag ? false : true;
			presetTag.Select(false);

			if (tagChanged)
			{
				UpdateBuilderLayout();
				UpdateDisplay(true);
			}
			// Recorded from the selection state after Select, not from presetTag directly.
			_previousActiveTag = ActiveRailingPreset;
		}

		/// <summary>
		/// Every display refresh in this class ends in the edit session's RefreshPreview.
		/// </summary>
		public void UpdateDisplay(bool resetCamera = true)
		{
			UpdatePreview();
		}

		public void UpdatePreview()
		{
			_editSession.RefreshPreview();
		}

		private void CreatePopup()
		{
			// Any earlier editor window is closed first, and its Closing and Closed handlers run
			// as they do on any other close.
			Popup?.Close();

			// Removing before adding keeps exactly one subscription, however many times the
			// command runs.
			RhinoDoc.BeginOpenDocument -= Instance_OnNewDocument;
			RhinoDoc.BeginOpenDocument += Instance_OnNewDocument;

			// Both panels are filled before they are wrapped in bordered panels below.
			UpdatePropertyLayout();
			UpdateBuilderLayout();

			// The property panel sits on top, with growable space under it, so its controls stay
			// at the top of the 380-high panel.
			var popupPanel = new DynamicLayout { Padding = new Padding(4), Spacing = new Size(0, 6) };
			popupPanel.BeginVertical();
			popupPanel.Add(_propertyPanel);
			popupPanel.AddSpace(null, true);
			popupPanel.EndVertical();

			// The property panel is 350 wide, and rightBorderPanel holds the 160-wide builder
			// list; both are 380 high. rightBorderPanel is added first, so the builder list sits
			// on the left.
			var propertyBorderPanel = new BorderedPanel(popupPanel)
			{
				Size = new Size(_rightLayoutWidth, _popupHeight)
			};
			UpdateBuilderLayout();
			var rightBorderPanel = new UI.BorderedPanel(_builderPanel)
			{
				Size = new Size(_leftLayoutWidth, _popupHeight)
			};


			var mainLayout = new DynamicLayout { Padding = new Padding(6) };
			mainLayout.BeginVertical();
			mainLayout.BeginHorizontal();
			mainLayout.Add(rightBorderPanel);
			mainLayout.Add(new Panel { Width = 6 });
			mainLayout.Add(propertyBorderPanel);
			mainLayout.EndHorizontal();
			mainLayout.EndVertical();

			//------

			var footerLayout = new DynamicLayout { Padding = new Padding(0, 6, 0, 0) };
			footerLayout.BeginHorizontal();
			footerLayout.AddSpace(true);
			footerLayout.Add(BuildFooterButton("Cancel", () =>
			{
				_editSession.End(commit: false);   // revert the live railing, close without baking
				Popup?.Close();                       // closing handler also ends the session
			}));

			footerLayout.Add(new Eto.Forms.Panel { Width = 8 });

			// Commit ends the session and closes the popup only after a successful save. On
			// failure the popup stays open so the user can try again or cancel.
			footerLayout.Add(BuildFooterButton("Commit", () =>
			{
				if (CommitRailingToAsset())           // build, capture thumbnail and save to the library
				{
					_editSession.End(commit: true);
					Popup?.Close();
				}
			}));

			footerLayout.EndHorizontal();

			//Popup Layout

			mainLayout.BeginVertical();
			mainLayout.Add(footerLayout);
			mainLayout.EndVertical();

			//Popup Layout

			Popup = new PopupBuilder(mainLayout)
				.SetWindowStyle(WindowStyle.Default)
				.SetBackgroundColor(Eto.Drawing.Color.FromGrayscale(0.95f, 1))
				.SetPosition(PopupPosition.BottomLeft)
				.SetStatic()
				.Build();
			// Keeps the editor window above the Rhino main window while the user works in the
			// viewports.
			Popup.Topmost = true;

			// Minimum and client size are both 540 x 460, from the width and height fields above.
			Popup.MinimumSize = new Size(_leftLayoutWidth + _rightLayoutWidth + 30, _popupHeight + 80);
			Popup.ClientSize = new Size(_leftLayoutWidth + _rightLayoutWidth + 30, _popupHeight + 80);

			// Removing before adding keeps a single Closing subscription on this popup.
			Popup.Closing -= Popup_Closing;
			Popup.Closing += Popup_Closing;

			// When the railing editor closes (by either path) open the Asset Library.
			Popup.Closed -= Popup_Closed;
			Popup.Closed += Popup_Closed;

			Popup.Show(true);
			// Force hard clientsize
			Popup.ClientSize = new Size(_leftLayoutWidth + _rightLayoutWidth + 30, _popupHeight + 80);
		}

		private void Popup_Closed(object sender, System.EventArgs e)
		{
			// Opens the asset library by running its command name without echoing it to the
			// command line.
			try { RhinoApp.RunScript("Welrolor_AssetLibrary", false); }
			catch { /* never stall the close on an open failure */ }
		}

		/// <summary>
		/// Attach live-preview re-draw handlers to the ACTIVE object's numeric/boolean bindings by
		/// concrete type, unhooking first so a rebuild never double-subscribes.
		/// </summary>
		private void WireLivePreview(object activeObject)
		{
			// Any other object type, including null when nothing is active, hooks nothing. Every
			// hooked binding goes to the same handler, which refreshes the preview.
			if (activeObject is RailingSweep s)
			{
				Hook(s.Width); Hook(s.Height); Hook(s.OffsetX); Hook(s.OffsetY);
			}
			else if (activeObject is RailingArray a)
			{
				Hook(a.Spacing); Hook(a.Height); Hook(a.Size);
				Hook(a.OffsetX); Hook(a.OffsetY); Hook(a.OffsetZ);
				Hook(a.TrimEnd);
			}
		}
		private void Hook(NumericalBinding b)
		{
			// A null binding is skipped, so an object with an unset property does not break the
			// wiring.
			if (b == null) return;
			b.PropertyChanged -= LiveBinding_PropertyChanged;
			b.PropertyChanged += LiveBinding_PropertyChanged;
		}
		private void Hook(BooleanBinding b)
		{
			if (b == null) return;
			b.PropertyChanged -= LiveBinding_PropertyChanged;
			b.PropertyChanged += LiveBinding_PropertyChanged;
		}
		/// <summary>
		/// Runs on every property change of a hooked binding, separately from the slider
		/// FinishedEdit refresh.
		/// </summary>
		private void LiveBinding_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			UpdatePreview();
		}

		// Borderless footer button with the popup's button background.
		private UI.CustomButton BuildFooterButton(string text, Action onClick)
		{
			// Centred label 80 wide, used for both Cancel and Commit so the footer buttons match.
			var label = new LabelBuilder(text);
			label.SetTextAlignment(TextAlignment.Center);
			label.SetWidth(80);
			label.SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor);
			return new CustomButtonBuilder(label.Build())
				.SetStyle(VisualStyle.Borderless)
				.SetBackgroundColor(UI.Settings.Instance.Colors.ButtonColor)
				.SetClickAction(b => { onClick(); })
				.Build();
		}

		// Profile-alignment helper: rotate the active sweep's profile curve about the given
		// axis (RailingSweep.RotateProfile).
		private UI.CustomButton BuildRotateProfileButton(string text, Vector3d axis)
		{
			var label = new LabelBuilder(text);
			label.SetTextAlignment(TextAlignment.Center);
			label.SetWidth(70);
			label.SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor);
			return new CustomButtonBuilder(label.Build())
				.SetClickAction(b =>
				{
					// The active sweep is read at click time, so one set of rotate buttons follows
					// whichever sweep is selected. When the active object is an array, the click
					// does nothing.
					var active = ActiveRailingPreset?.ActiveObjectBase as RailingSweep;
					if (active != null)
					{
						active.RotateProfile(axis);
						// Notifies through the static active preset, then rebuilds the property
						// panel and the preview to show the rotated profile.
						RailingPreset.ActiveRailingPreset.InvokePropertyChange(nameof(RailingSweep));
						UpdatePropertyLayout();
						UpdateDisplay(true);
					}
				})
				.Build();
		}

		/// <summary>
		/// The profile is a 0.2 by 0.1 rectangle centred on the world origin in XY, spanning x from
		/// -0.1 to 0.1 and y from -0.05 to 0.05, with the origin as its base point. These values
		/// are used without unit conversion. The name comes from the sweep count: with two sweeps,
		/// the new one is ShapeStrings.Sweep followed by 3.
		/// </summary>
		private RailingSweep CreateDefaultSweep(RailingPreset preset)
		{
			var width = 0.2;
			var height = 0.1;

			var defaultRect = new Rectangle3d(Plane.WorldXY, new Interval(-width / 2, width / 2), new Interval(-height / 2, height / 2));
			return new RailingSweep(defaultRect.ToNurbsCurve(), Point3d.Origin)
			{
				Name = new StringBinding() { Text = $"{ShapeStrings.Sweep} {preset.Sweeps.Count + 1}" }
			};
		}

		/// <summary>
		/// Builds one upright post. 0.01 m and 1 m are converted to document units (in a millimetre
		/// document, 10 and 1000). A circle built from the first value is extruded up Z by the
		/// second, and its ends are capped with the model tolerance to make a closed Brep. The name
		/// uses the array count, so with no arrays it is "Array 1".
		/// </summary>
		private RailingArray CreateDefaultArray(RailingPreset preset)
		{
			var holderDiameter = 0.01;
			var holderHeight = 1;
			UI.Units.ConvertUnit(holderDiameter, UI.Unit.Meters, ShapeUIHelpers.GetDocumentUnit(), out double holderDiameterTransformed);
			UI.Units.ConvertUnit(holderHeight, UI.Unit.Meters, ShapeUIHelpers.GetDocumentUnit(), out double holderHeightTransformed);
			var holderBrep = Surface.CreateExtrusion(new Circle(Plane.WorldXY, holderDiameterTransformed).ToNurbsCurve(), Vector3d.ZAxis * holderHeightTransformed).ToBrep()
				.CapPlanarHoles(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

			return new RailingArray(new System.Collections.Generic.List<Brep>() { holderBrep }, Point3d.Origin)
			{
				Name = new StringBinding() { Text = $"Array {preset.Arrays.Count + 1}" }
			};
		}

		/// <summary>
		/// Append a new preset to the collection and make it active. With withDefaults (the default),
		/// seed it with a starter sweep profile AND an array profile, so every new preset starts
		/// with real geometry.
		/// </summary>
		public RailingPreset AddPreset(bool withDefaults = true)
		{
			// The number comes from the count before the preset is added, so an empty collection
			// gives "Preset 1".
			var preset = new RailingPreset()
			{
				Name = new StringBinding($"Preset {Runtime.ShapeData.RailingPresetsCollection.Count + 1}")
			};
			Runtime.ShapeData.RailingPresetsCollection.Add(preset);
			if (withDefaults)
			{
				// The default sweep and array names count the new preset's own empty lists, so
				// both start at 1.
				preset.AddSweep(CreateDefaultSweep(preset));
				preset.AddArray(CreateDefaultArray(preset));
			}

			// Selecting the preset makes it active, so the UpdateBuilderLayout call lists its
			// items and the preview shows it.
			preset.Select(false);
			UpdateBuilderLayout();
			UpdateDisplay(true);
			return preset;
		}

		private void PresetLayout_SizeChanged(object sender, EventArgs e)
		{
		}

		// Section header: bold, dark, centered, with stroke
		private Control SectionHeader(string text)
		{
			return new LabelBuilder(text)
				.AddStyle(LabelFont.Bold)
				.SetTextAlignment(TextAlignment.Center)
				.HasStroke()
				.SetTextColor(Eto.Drawing.Color.FromGrayscale(0.10f, 1))
				.Build();
		}


		/// <summary>
		/// Rebuilds the left panel from scratch on each call, then rebuilds the property panel as
		/// well, so every caller gets both panels in step.
		/// </summary>
		private void UpdateBuilderLayout()
		{
			// Re-subscribe to the active preset's render changes without double-subscribing.
			if (ActiveRailingPreset != null)
			{
				ActiveRailingPreset.RenderChanged -= ActivePresetTag_RenderChanged;
				ActiveRailingPreset.RenderChanged += ActivePresetTag_RenderChanged;
			}

			// The lists bind directly to the active preset's Sweeps and Arrays, and get null when
			// no preset is active. nameof yields only the member name, so the sweep list also
			// binds to properties called Name, Visible and Selected.
			var sweepLayout = new DraggableLayoutBuilder(ActiveRailingPreset?.Sweeps)
				.AddText(nameof(RailingArray.Name), LabelFont.Regular, true)
				.AddSideBar(false)
				.AddVisibilityButton(nameof(RailingArray.Visible))
				.EnableSingleSelection(nameof(RailingArray.Selected))
				.AddDeleteButton(b => { ActiveRailingPreset?.InvokePropertyChange(nameof(RailingSweep)); })
				.Build();

			var arrayLayout = new DraggableLayoutBuilder(ActiveRailingPreset?.Arrays)
				.AddText(nameof(RailingArray.Name), LabelFont.Regular, true)
				.AddSideBar(false)
				.AddVisibilityButton(nameof(RailingArray.Visible))
				.EnableSingleSelection(nameof(RailingArray.Selected))
				.AddDeleteButton(b => { ActiveRailingPreset?.InvokePropertyChange(nameof(RailingArray)); })
				.Build();

			var builderLayout = new DynamicLayout { Padding = new Padding(0, 4, 0, 0), Spacing = new Size(0, 4) };
			builderLayout.Add(new LabelBuilder("Builder")
			.AddStyle(LabelFont.Bold)
			.SetTextAlignment(TextAlignment.Center)
			.HasStroke()
			.SetTextColor(Eto.Drawing.Color.FromGrayscale(0.10f, 1))
			.Build());

			builderLayout.BeginVertical(null, new Size(6, 4), null, false);

			builderLayout.BeginHorizontal();
			// Growable space on both sides centres the two icon buttons.
			builderLayout.AddSpace(true);

			builderLayout.Add(new CustomButtonBuilder(LocalIcons.IconServer.GetSweepIcon.Invoke())
					.SetClickAction(b =>
					{
						// The add buttons do nothing without an active preset. Adding an item
						// refreshes only the preview; this panel is not rebuilt here.
						if (ActiveRailingPreset == null) return;
						ActiveRailingPreset.AddSweep(CreateDefaultSweep(ActiveRailingPreset));
						UpdateDisplay(true);
		})
					.AddTooltip("Add Sweep")
					.SetStyle(VisualStyle.Icon)
					.SetBackgroundColor(Eto.Drawing.Colors.Transparent)
					.Build(), false);

			builderLayout.Add(new CustomButtonBuilder(LocalIcons.IconServer.GetArrayIcon.Invoke())
					.SetClickAction(b =>
					{
						if (ActiveRailingPreset == null) return;
						ActiveRailingPreset.AddArray(CreateDefaultArray(ActiveRailingPreset));
						UpdateDisplay(true);
					})
					.AddTooltip("Add Array")
					.SetStyle(VisualStyle.Icon)
					.SetBackgroundColor(Eto.Drawing.Colors.Transparent)
					.Build(), false);

			builderLayout.AddSpace(true, false);
			builderLayout.EndHorizontal();

			// Each list goes under its own bold section header, with growable space at the bottom
			// pushing the lists upward.
			builderLayout.EndBeginVertical();
			builderLayout.Add(SectionHeader("Sweep"));
			builderLayout.Add(sweepLayout, null, false);
			builderLayout.Add(SectionHeader("Array"));
			builderLayout.Add(arrayLayout, null, false);

			builderLayout.AddSpace(null, true);
			builderLayout.EndVertical();

			// The builder panel carries the header + the two draggable lists.
			_builderPanel.Content = builderLayout;

			// Chained so the property panel always reflects the active preset after the builder
			// panel changes.
			UpdatePropertyLayout();
		}

		private void ActivePresetTag_RenderChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
		}

		/// <summary>
		/// Rebuild the popup's property panel for the active sweep or array of the active preset.
		/// </summary>
		public void UpdatePropertyLayout()
		{
			RhinoCommonHelpers.CheckUnit();

			// With no active sweep or array, the else branch clears the panel.
			if (ActiveRailingPreset?.ActiveObjectBase != null)
			{
				var layoutWidth = _rightLayoutWidth;
				var propertyLayout = new DynamicLayout
				{
					// Fixed width, height sized to content.
					Size = new Size(layoutWidth, -1),
					// Compact vertical spacing between sections.
					Spacing = new Size(0, 6),
				};

				if (ActiveRailingPreset?.ActiveObjectBase is RailingSweep activeSweep)
				{
					// Each slider shows its binding in document units with two decimals.
					// FinishedEdit redraws the preview once an edit is complete.
					var widthSlider  = new SliderStepperBuilder(activeSweep.Width).SetDisplayUnit(Runtime.DocumentUnit, false).SetDecimalPlaces(2).Build();
					var heightSlider = new SliderStepperBuilder(activeSweep.Height).SetDisplayUnit(Runtime.DocumentUnit, false).SetDecimalPlaces(2).Build();
					var offsetXSlider = new SliderStepperBuilder(activeSweep.OffsetX).SetDisplayUnit(Runtime.DocumentUnit, false).SetDecimalPlaces(2).Build();
					var offsetYSlider = new SliderStepperBuilder(activeSweep.OffsetY).SetDisplayUnit(Runtime.DocumentUnit, false).SetDecimalPlaces(2).Build();
					widthSlider.FinishedEdit   += Binding_FinishedEdit;
					heightSlider.FinishedEdit  += Binding_FinishedEdit;
					offsetXSlider.FinishedEdit += Binding_FinishedEdit;
					offsetYSlider.FinishedEdit += Binding_FinishedEdit;

					propertyLayout.BeginVertical();
					propertyLayout.Add(new LabelBuilder("Constructor").SetTextAlignment(TextAlignment.Center).HasStroke().AddStyle(LabelFont.Bold).SetTextColor(Eto.Drawing.Color.FromGrayscale(0.10f, 1)).Build());
					propertyLayout.EndBeginVertical();
					propertyLayout.BeginHorizontal();
					propertyLayout.AddSpace(true);
					//Button Layout
					propertyLayout.Add(new CustomButtonBuilder(new LabelBuilder("Bake Sweep Profile")
						.SetTextAlignment(TextAlignment.Center).SetWidth(layoutWidth - _rightLayoutSpacingWidth - 12)
						.SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor)
						.Build())
							.SetClickAction(b =>
							{
								// Adds the active sweep's profile curve to the document as an
								// ordinary object and zooms the view to it.
								var bakeSweep = ActiveRailingPreset?.ActiveObjectBase as RailingSweep;
								if (bakeSweep != null)
								{
									RhinoCommonHelpers.ZoomToObjRef(RhinoDoc.ActiveDoc.Objects.Add(bakeSweep.ProfileCurve));
								}
							}).Build(), false);
					propertyLayout.AddSpace(true);

					propertyLayout.EndBeginVertical();
					propertyLayout.BeginHorizontal();
					propertyLayout.AddSpace(true);

					propertyLayout.Add(new CustomButtonBuilder(new LabelBuilder("Replace Sweep Profile")
						.SetTextAlignment(TextAlignment.Center).SetWidth(layoutWidth - _rightLayoutSpacingWidth - 12)
						.SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor)
						.Build())
						.SetClickAction(b =>
						{
							// The picking command runs by name and leaves its result in
							// SelectionCache. A cancelled pick leaves the curve null or the point
							// Unset, and then nothing changes.
							RhinoApp.RunScript(GetSingleCurveWithBasePoint.Instance.EnglishName, false);

							if (SelectionCache.CurveCached != null && SelectionCache.PointCached != Point3d.Unset)
							{
								var updateSweep = ActiveRailingPreset?.ActiveObjectBase as RailingSweep;
								if (updateSweep != null)
								{
									updateSweep.UpdateProfileCurve(SelectionCache.CurveCached, SelectionCache.PointCached);
									RailingPreset.ActiveRailingPreset.InvokePropertyChange(nameof(RailingSweep));
									UpdatePropertyLayout();
								}
								// The cache is cleared after use, so a later cancelled pick cannot
								// reuse this curve and point.
								SelectionCache.CurveCached    = null;
								SelectionCache.PointCached    = Point3d.Unset;

								UpdateDisplay(true);
							}
						}).Build(), false);

					propertyLayout.AddSpace(true);
					propertyLayout.EndBeginVertical();
					propertyLayout.BeginHorizontal();
					propertyLayout.AddSpace(true);
					// Three rotate buttons, one for each world axis, separated by 6-pixel gaps and
					// centred by the spaces on both sides.
					propertyLayout.Add(BuildRotateProfileButton("Rotate X", Vector3d.XAxis), false);
					propertyLayout.Add(new Panel { Width = 6 });
					propertyLayout.Add(BuildRotateProfileButton("Rotate Y", Vector3d.YAxis), false);
					propertyLayout.Add(new Panel { Width = 6 });
					propertyLayout.Add(BuildRotateProfileButton("Rotate Z", Vector3d.ZAxis), false);
					propertyLayout.AddSpace(true);

					propertyLayout.EndBeginVertical();
					//End Button Layout
					propertyLayout.Add(new LabelBuilder(ShapeStrings.Modifiers).SetTextAlignment(TextAlignment.Center).HasStroke().AddStyle(LabelFont.Bold).Build());
					propertyLayout.EndBeginVertical(padding: null, spacing: new Size(6, 4));
					//Width Property ---------------------------------------
					propertyLayout.BeginHorizontal();
					// Each row is a 10-pixel indent, a fixed-width right-aligned label, a growable
					// slider and a 40-pixel right margin; the rows below repeat this pattern.
					propertyLayout.Add(new Panel { Width = 10 });
					propertyLayout.Add(new LabelBuilder(ShapeStrings.Width).SetTextAlignment(TextAlignment.Right).SetWidth(_rightLayoutLabelWidth).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build());
					propertyLayout.Add(widthSlider, true);
					propertyLayout.Add(new Panel { Width = 40 }, false);
					propertyLayout.EndBeginVertical(padding: null, spacing: new Size(6, 4));

					propertyLayout.BeginHorizontal();
					propertyLayout.Add(new Panel { Width = 10 });
					propertyLayout.Add(new LabelBuilder(ShapeStrings.Height).SetWidth(_rightLayoutLabelWidth).SetTextAlignment(TextAlignment.Right).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build());
					propertyLayout.Add(heightSlider, true);
					propertyLayout.Add(new Panel { Width = 40 }, false);
					propertyLayout.EndBeginVertical(padding: null, spacing: new Size(6, 4));

					propertyLayout.BeginHorizontal();
					propertyLayout.Add(new Panel { Width = 10 });
					propertyLayout.Add(new LabelBuilder(ShapeStrings.OffsetX).SetWidth(_rightLayoutLabelWidth).SetTextAlignment(TextAlignment.Right).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build());
					propertyLayout.Add(offsetXSlider, true);
					propertyLayout.Add(new Panel { Width = 40 }, false);
					propertyLayout.EndBeginVertical(padding: null, spacing: new Size(6, 4));

					propertyLayout.BeginHorizontal();
					propertyLayout.Add(new Panel { Width = 10 });
					propertyLayout.Add(new LabelBuilder(ShapeStrings.OffsetY).SetWidth(_rightLayoutLabelWidth).SetTextAlignment(TextAlignment.Right).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build());
					propertyLayout.Add(offsetYSlider, true);
					propertyLayout.Add(new Panel { Width = 40 }, false);

					//-----------------------------------------

					_propertyPanel.Content = propertyLayout;
				}
				else if (ActiveRailingPreset?.ActiveObjectBase is RailingArray activeArray)
				{
					//Width Property ---------------------------------------
					var spacingSlider = new SliderStepperBuilder(activeArray.Spacing).SetDisplayUnit(Runtime.DocumentUnit, false).SetDecimalPlaces(2).Build();
					var heightSlider = new SliderStepperBuilder(activeArray.Height).SetDisplayUnit(Runtime.DocumentUnit, false).SetDecimalPlaces(2).Build();
					var sizeSlider = new SliderStepperBuilder(activeArray.Size).SetDisplayUnit(Runtime.DocumentUnit, false).SetDecimalPlaces(2).Build();
					var offsetXSlider = new SliderStepperBuilder(activeArray.OffsetX).SetDisplayUnit(Runtime.DocumentUnit, false).SetDecimalPlaces(2).Build();
					var offsetYSlider = new SliderStepperBuilder(activeArray.OffsetY).SetDisplayUnit(Runtime.DocumentUnit, false).SetDecimalPlaces(2).Build();
					var offsetZSlider = new SliderStepperBuilder(activeArray.OffsetZ).SetDisplayUnit(Runtime.DocumentUnit, false).SetDecimalPlaces(2).Build();
					// The toggle edits the TrimEnd binding directly. Its size comes from the
					// shared UI switch settings.
					var trimEndSwitch = new ToggleSwitch(activeArray.TrimEnd,
						UI.Settings.Instance.General.SwitchSize.Width, UI.Settings.Instance.General.SwitchSize.Height, 300);
					spacingSlider.FinishedEdit += Binding_FinishedEdit;
					heightSlider.FinishedEdit += Binding_FinishedEdit;
					sizeSlider.FinishedEdit += Binding_FinishedEdit;
					offsetXSlider.FinishedEdit += Binding_FinishedEdit;
					offsetYSlider.FinishedEdit += Binding_FinishedEdit;
					offsetZSlider.FinishedEdit += Binding_FinishedEdit;
					// Binding_FinishedEdit takes (object, EventArgs), which accepts
					// PropertyChanged through delegate contravariance. Unhooking first keeps
					// rebuilds from stacking handlers on the same binding.
					activeArray.TrimEnd.PropertyChanged -= Binding_FinishedEdit;
					activeArray.TrimEnd.PropertyChanged += Binding_FinishedEdit;
					propertyLayout.BeginVertical();
					propertyLayout.Add(new LabelBuilder("Constructor").SetTextAlignment(TextAlignment.Center).HasStroke().AddStyle(LabelFont.Bold).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build());
					propertyLayout.EndBeginVertical();
					//Bake Profile Layout
					propertyLayout.BeginHorizontal();
					propertyLayout.AddSpace(true);
					propertyLayout.Add(new CustomButtonBuilder(new LabelBuilder("Bake Array Profile")
						.SetTextAlignment(TextAlignment.Center).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor)
						.SetWidth(layoutWidth - _rightLayoutSpacingWidth - 12)
						.Build())
							.SetClickAction(b =>
							{
								var bakedArray = ActiveRailingPreset?.ActiveObjectBase as RailingArray;
								if (bakedArray != null)
								{
									// Starts from BoundingBox.Empty, so the first Union simply
									// takes the first brep's box. With no breps the box stays
									// empty.
									Rhino.Geometry.BoundingBox arrayBBox = Rhino.Geometry.BoundingBox.Empty;
									foreach (var brep in bakedArray.ArrayBreps)
									{
										arrayBBox.Union(brep.GetBoundingBox(false));
										// Each array brep is added to the document as its own
										// object, and the view then zooms to their combined box.
										RhinoDoc.ActiveDoc.Objects.Add(brep);
									}
									RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.ZoomBoundingBox(arrayBBox);
								}
							})
					.Build(), false);
					propertyLayout.AddSpace(true);
					propertyLayout.EndVertical();

					propertyLayout.EndBeginVertical();

					//Replace Array Objects Layout
					propertyLayout.BeginHorizontal();
					propertyLayout.AddSpace(true);

					propertyLayout.Add(new CustomButtonBuilder(new LabelBuilder("Edit Array Objects")
						.SetTextAlignment(TextAlignment.Center).SetWidth(layoutWidth - _rightLayoutSpacingWidth - 12)
						.SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor)
						.Build())
							.SetClickAction(b =>
							{
								// A pick leaves BrepsCached non-null, and a cancelled base point
								// leaves PointCached Unset. The breps are reset afterwards so a
								// later cancelled pick can't reuse them.
								RhinoApp.RunScript(GetMultipleBrepsWithBasePoint.Instance.EnglishName, false);
								if (SelectionCache.BrepsCached != null && SelectionCache.PointCached != Point3d.Unset)
								{
									var updateArray = ActiveRailingPreset?.ActiveObjectBase as RailingArray;
									if (updateArray != null)
									{
										updateArray.UpdateArrayBreps(SelectionCache.BrepsCached, SelectionCache.PointCached);
										RailingPreset.ActiveRailingPreset.InvokePropertyChange(nameof(RailingArray));
										UpdatePropertyLayout();
									}
									UpdateDisplay(true);

									SelectionCache.BrepsCached    = null;
								}
							}).Build(), false);
					propertyLayout.AddSpace(true);

					//Button Layout
					propertyLayout.EndBeginVertical();
					//End Button Layout
					propertyLayout.Add(new LabelBuilder(ShapeStrings.Modifiers).SetTextAlignment(TextAlignment.Center).HasStroke().AddStyle(LabelFont.Bold).Build());
					propertyLayout.EndBeginVertical();
					propertyLayout.EndVertical();

					//Width Property ---------------------------------------

					propertyLayout.BeginVertical(padding: null, spacing: new Size(6, 4));
					propertyLayout.BeginHorizontal();
					propertyLayout.Add(new Panel { Width = 10 });
					propertyLayout.Add(new LabelBuilder(ShapeStrings.Spacing).SetTextAlignment(TextAlignment.Right).SetWidth(_rightLayoutLabelWidth).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build());
					propertyLayout.Add(spacingSlider, true);
					propertyLayout.Add(new Panel { Width = 40 }, false);
					propertyLayout.EndBeginVertical(padding: null, spacing: new Size(6, 4));

					propertyLayout.BeginHorizontal();
					propertyLayout.Add(new Panel { Width = 10 });
					propertyLayout.Add(new LabelBuilder(ShapeStrings.Height).SetWidth(_rightLayoutLabelWidth).SetTextAlignment(TextAlignment.Right).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build());
					propertyLayout.Add(heightSlider, true);
					propertyLayout.Add(new Panel { Width = 40 }, false);
					propertyLayout.EndBeginVertical(padding: null, spacing: new Size(6, 4));

					propertyLayout.BeginHorizontal();
					propertyLayout.Add(new Panel { Width = 10 });
					propertyLayout.Add(new LabelBuilder(ShapeStrings.Size).SetWidth(_rightLayoutLabelWidth).SetTextAlignment(TextAlignment.Right).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build());
					propertyLayout.Add(sizeSlider, true);
					propertyLayout.Add(new Panel { Width = 40 }, false);
					propertyLayout.EndBeginVertical(padding: null, spacing: new Size(6, 4));

					propertyLayout.BeginHorizontal();
					propertyLayout.Add(new Panel { Width = 10 });
					propertyLayout.Add(new LabelBuilder(ShapeStrings.OffsetX).SetWidth(_rightLayoutLabelWidth).SetTextAlignment(TextAlignment.Right).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build());
					propertyLayout.Add(offsetXSlider, true);
					propertyLayout.Add(new Panel { Width = 40 }, false);
					propertyLayout.EndBeginVertical(padding: null, spacing: new Size(6, 4));

					propertyLayout.BeginHorizontal();
					propertyLayout.Add(new Panel { Width = 10 });
					propertyLayout.Add(new LabelBuilder(ShapeStrings.OffsetY).SetWidth(_rightLayoutLabelWidth).SetTextAlignment(TextAlignment.Right).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build());
					propertyLayout.Add(offsetYSlider, true);
					propertyLayout.Add(new Panel { Width = 40 }, false);
					propertyLayout.EndBeginVertical(padding: null, spacing: new Size(6, 4));

					propertyLayout.BeginHorizontal();
					propertyLayout.Add(new Panel { Width = 10 });
					propertyLayout.Add(new LabelBuilder(ShapeStrings.OffsetZ).SetWidth(_rightLayoutLabelWidth).SetTextAlignment(TextAlignment.Right).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build());
					propertyLayout.Add(offsetZSlider, true);
					propertyLayout.Add(new Panel { Width = 40 }, false);
					propertyLayout.EndBeginVertical(padding: null, spacing: new Size(6, 4));

					propertyLayout.BeginHorizontal();
					propertyLayout.AddSpace(true);
					propertyLayout.Add(trimEndSwitch, false);
					propertyLayout.Add(new Panel { Width = 4 });
					propertyLayout.Add(new LabelBuilder(ShapeStrings.Trim_End).SetTextColor(UI.Settings.Instance.Colors.TextOnPopupMenuColor).Build(), false);
					propertyLayout.Add(new Panel { Width = 40 });

					//-----------------------------------------

					_propertyPanel.Content = propertyLayout;
				}
			}
			else
			{
				// No active object leaves the right panel blank.
				_propertyPanel.Content = null;
			}

			// Register live re-draw handlers for whichever object is now active.
			WireLivePreview(RailingPreset.ActiveRailingPreset?.ActiveObjectBase);
		}

		/// <summary>
		/// Redraws the preview when a slider edit finishes or the TrimEnd toggle changes.
		/// </summary>
		private void Binding_FinishedEdit(object sender, EventArgs e) => UpdateDisplay(false);

		private void Instance_OnNewDocument(object sender, DocumentOpenEventArgs e)
		{
			// Merge is true for imports and inserts, so only opening a different document closes
			// the editor, which then ends the session through Popup_Closing.
			if (!e.Merge)
			{
				Popup?.Close();
			}
		}

		private void Popup_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Pairs with the freeze made in RunCommand.
			Interface.EndFreezeAllDraggableLayoutSelection();
			// Unhooked so that a document opened after the editor closes is ignored.
			RhinoDoc.BeginOpenDocument -= Instance_OnNewDocument;

			// Edit abortion of doc level operations
			_editSession.End(commit: false);
			// Redraws the viewports after the session has been ended.
			RhinoDoc.ActiveDoc.Views.Redraw();
		}
	}
}
