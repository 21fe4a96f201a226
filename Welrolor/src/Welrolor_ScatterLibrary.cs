/*
 * Builds and runs a hidden Rhino command that opens a docked popup for browsing a scatter library
 * of block sets, and on Commit hands the chosen set's block definitions to the Welrolor_Scatter
 * command. RunCommand loads the groups from ScatterLibraryStore, wires property-change handlers
 * onto every set, then builds a left panel of draggable groups and sets and a right panel showing
 * the selected set's thumbnails as a grid. The state shared across these methods is the group
 * list, the one active set, the commit flag and a list of unsubscribe actions. Most edits save the
 * library straight away. When the popup closes, it detaches every handler, saves again and, if
 * Commit was pressed, queues the scatter dispatch.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Welrolor.ScatterLibrary;
using UI;
using Panel = Eto.Forms.Panel;
using PanelSize = System.Drawing.Size;
using SWMath = System.Math;
using Command = Rhino.Commands.Command;
using Group = Welrolor.ScatterLibrary.Group;

namespace Welrolor
{
    [CommandStyle(Style.Hidden | Style.ScriptRunner | Style.NotUndoable)]
    public class Welrolor_ScatterLibrary : Command
    {
        /// <summary>
        /// Assigned in the constructor, so it points at the most recently constructed command
        /// object.
        /// </summary>
        public static Welrolor_ScatterLibrary Instance { get; private set; }

        /// <summary>
        /// The live popup, or null before the first run; RunCommand and CreatePopup close any
        /// previous one before replacing it.
        /// </summary>
        public Popup Popup;

        /// <summary>
        /// The popup is LeftWidth + RightWidth = 720 pixels wide and this many pixels tall.
        /// </summary>
        private const int PopupHeight = 620;
        private const int LeftWidth = 240;
        private const int RightWidth = 480;
        /// <summary>
        /// Tiles are square, this many pixels per side, and the grid holds Columns tiles per row
        /// with TileSpacing between tiles and around the grid.
        /// </summary>
        private const int TileSize = 90;
        private const int Columns = 4;
        private const int TileSpacing = 8;

        /// <summary>
        /// Shared only by the set lists of non-favorites groups, so a set can be dragged between
        /// ordinary groups but not into or out of the favorites list.
        /// </summary>
        private const string BlocksSetsDragGroup = "Welrolor.ScatterLibrary.BlocksSets";

        /// <summary>
        /// The loaded library; entries are typed as object, and only the Group entries are used.
        /// </summary>
        private ObservableCollection<object> _groups;
        /// <summary>
        /// The single selected set shown in the right panel; while set, its Blocks
        /// CollectionChanged event is subscribed to ActiveSetBlocksChanged.
        /// </summary>
        private BlocksSet _activeBlocksSet;

        private Panel _rightContentPanel;
        private UI.Label _headerLabel;

        /// <summary>
        /// Set by Commit and cleared by Cancel; Popup_Closing reads it to decide whether to
        /// scatter.
        /// </summary>
        private bool _commitRequested;

        /// <summary>
        /// Detach actions for every handler attached to library objects, run and cleared in
        /// Popup_Closing so no handler outlives the popup.
        /// </summary>
        private readonly List<Action> _unsubscribeActions = new List<Action>();

        public Welrolor_ScatterLibrary()
        {
            Instance = this;
        }

        public override string EnglishName => "Welrolor_ScatterLibrary";

        /// <summary>
        /// Returns Failure and writes the exception message to the command line if loading or
        /// building the UI throws; otherwise Success once the popup is shown.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                // A popup still open from an earlier run is closed before the library is
                // reloaded and wired, so its Closing handler only detaches the old handlers.
                Popup?.Close();
                Popup = null;

                _commitRequested = false;
                _activeBlocksSet = null;

                // The library is reloaded on every run, so edits from an earlier run come only
                // from what was saved.
                _groups = ScatterLibraryStore.LoadLibrary();

                // Collapses and deselects every set in every group before any handler is wired, so
                // the popup opens with no active set.
                foreach (var groupObj in _groups)
                    if (groupObj is Group g)
                        foreach (var setObj in g.BlocksSets)
                            if (setObj is BlocksSet bs)
                            {
                                bs.IsExpanded.Active = false;
                                bs.Selected.Active = false;
                            }

                WireUpLibrary();
                CreatePopup();
                Popup.Show(true);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Welrolor_ScatterLibrary: " + ex.Message);
                return Result.Failure;
            }

            return Result.Success;
        }

        /// <summary>
        /// Skips the favorites group, so handlers are attached only to sets reached through the
        /// non-favorites groups.
        /// </summary>
        private void WireUpLibrary()
        {
            foreach (var groupObj in _groups)
            {
                if (!(groupObj is Group g)) continue;
                if (g.IsFavorites) continue;

                foreach (var setObj in g.BlocksSets)
                    if (setObj is BlocksSet bs)
                        WireUpBlocksSet(bs);
            }
        }

        /// <summary>
        /// Keeps a set's IsExpanded and Selected flags mirrored, so expanding a set selects it and
        /// selecting it expands it. The inSync flag is shared by the two handlers of this one set
        /// and stops them from re-triggering each other.
        /// </summary>
        private void WireUpBlocksSet(BlocksSet bs)
        {
            bool inSync = false;

            // Example: the user expands a set, so this handler sets Selected to true; the selected
            // handler then sees inSync as true, skips mirroring back, and still activates the set.
            PropertyChangedEventHandler expandedHandler = (_, e) =>
            {
                if (e.PropertyName != nameof(BooleanBinding.Active)) return;
                if (inSync) return;
                inSync = true;
                try
                {
                    bs.Selected.Active = bs.IsExpanded.Active;
                }
                finally
                {
                    inSync = false;
                }
            };

            PropertyChangedEventHandler selectedHandler = (_, e) =>
            {
                if (e.PropertyName != nameof(BooleanBinding.Active)) return;

                // Mirrors only when the change did not come from the expanded handler. Activation
                // below runs in both cases.
                if (!inSync)
                {
                    inSync = true;
                    try
                    {
                        bs.IsExpanded.Active = bs.Selected.Active;
                    }
                    finally
                    {
                        inSync = false;
                    }
                }

                if (bs.Selected.Active)
                {
                    OnBlocksSetActivated(bs);
                }
                else
                {
                    // Deselecting a set clears the right panel only if that set is the active one;
                    // deselecting any other set changes nothing here.
                    if (ReferenceEquals(_activeBlocksSet, bs))
                    {
                        UnsubscribeActiveSetBlocks();
                        _activeBlocksSet = null;
                        UpdateRightPanel();
                    }
                }
            };

            // Any change to the favorite flag updates the favorites group's membership and saves.
            PropertyChangedEventHandler favoriteHandler = (_, e) =>
            {
                if (e.PropertyName != nameof(BooleanBinding.Active)) return;
                OnBlocksSetFavoriteChanged(bs);
            };

            bs.IsExpanded.PropertyChanged += expandedHandler;
            bs.Selected.PropertyChanged += selectedHandler;
            bs.IsFavorite.PropertyChanged += favoriteHandler;

            // The detach action captures this set and its three handler instances, so
            // Popup_Closing removes exactly these subscriptions.
            _unsubscribeActions.Add(() =>
            {
                bs.IsExpanded.PropertyChanged -= expandedHandler;
                bs.Selected.PropertyChanged -= selectedHandler;
                bs.IsFavorite.PropertyChanged -= favoriteHandler;
            });
        }

        /// <summary>
        /// Makes one set the active one and deselects every other selected set.
        /// </summary>
        private void OnBlocksSetActivated(BlocksSet activated)
        {
            UnsubscribeActiveSetBlocks();

            // The new set is assigned before the others are deselected. Example: A is active and B
            // gets selected; when A.Selected becomes false, A's handler sees that the active set
            // is already B, so it collapses A without clearing the right panel.
            _activeBlocksSet = activated;
            _activeBlocksSet.Blocks.CollectionChanged += ActiveSetBlocksChanged;

            foreach (var groupObj in _groups)
            {
                if (!(groupObj is Group g)) continue;
                foreach (var setObj in g.BlocksSets)
                    if (setObj is BlocksSet bs && !ReferenceEquals(bs, activated) && bs.Selected.Active)
                        bs.Selected.Active = false;
            }

            UpdateRightPanel();
        }

        private void UnsubscribeActiveSetBlocks()
        {
            if (_activeBlocksSet != null)
                _activeBlocksSet.Blocks.CollectionChanged -= ActiveSetBlocksChanged;
        }

        /// <summary>
        /// Any add or remove in the active set's blocks rebuilds the whole grid.
        /// </summary>
        private void ActiveSetBlocksChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateRightPanel();
        }

        /// <summary>
        /// Does nothing, and does not save, when the library has no favorites group. The Contains
        /// checks keep the favorites list free of duplicates when the flag is set twice or cleared
        /// twice.
        /// </summary>
        private void OnBlocksSetFavoriteChanged(BlocksSet bs)
        {
            var favGroup = GetFavoritesGroup();
            if (favGroup == null) return;

            if (bs.IsFavorite.Active)
            {
                if (!favGroup.BlocksSets.Contains(bs))
                    favGroup.BlocksSets.Add(bs);
            }
            else
            {
                if (favGroup.BlocksSets.Contains(bs))
                    favGroup.BlocksSets.Remove(bs);
            }

            SaveLibrary();
        }

        private Group GetFavoritesGroup()
        {
            foreach (var groupObj in _groups)
                if (groupObj is Group g && g.IsFavorites)
                    return g;
            return null;
        }

        /// <summary>
        /// Gives the group that Add Blocks puts new sets into: the first non-favorites group in
        /// list order.
        /// </summary>
        private Group GetFirstNonFavoritesGroup()
        {
            foreach (var groupObj in _groups)
                if (groupObj is Group g && !g.IsFavorites)
                    return g;
            return null;
        }

        private void SaveLibrary()
        {
            ScatterLibraryStore.SaveLibrary(_groups);
        }

        /// <summary>
        /// Puts the two panels side by side, with only the right panel growing horizontally, and
        /// wraps them in a movable popup docked to the Rhino window at its lower right.
        /// </summary>
        private void CreatePopup()
        {
            Popup?.Close();

            var leftContent = CreateLeftPanel();
            var rightContent = CreateRightPanel();

            int popupWidth = LeftWidth + RightWidth;
            int popupHeight = PopupHeight;

            var internalDock = new DynamicLayout
            {
                Spacing = new Size(0, 0)
            };
            internalDock.Size = new Size(popupWidth, popupHeight);
            internalDock.BeginVertical(yscale: true);
            internalDock.BeginHorizontal();
            internalDock.Add(leftContent, false);
            internalDock.Add(rightContent, true);
            internalDock.EndHorizontal();
            internalDock.EndVertical();

            Popup = new PopupBuilder(internalDock)
                .SetBackgroundMovable()
                .DisableTransparency()
                .DockToApplicationWindow()
                .SetHeader(30)
                .SetPosition(PopupPosition.LowerRight)
                .Build();

            Popup.IsStatic = true;

            // Removing the handler before adding it ensures Popup_Closing is subscribed only once
            // on this popup.
            Popup.Closing -= Popup_Closing;
            Popup.Closing += Popup_Closing;

            try
            {
                // Freezes the selection state of the draggable layouts while the popup is open;
                // the matching end call is in Popup_Closing. Any exception from either call is
                // ignored.
                Interface.FreezeAllDraggableLayoutSelection();
            }
            catch { }
        }

        // ============================================
        // LEFT PANEL
        // ============================================
        private Control CreateLeftPanel()
        {
            var addGroupBtn = new Eto.Forms.Button { Text = "Add Group" };
            addGroupBtn.Click += (_, __) => OnAddGroupClicked();

            var addBlocksBtn = new Eto.Forms.Button { Text = "Add Blocks" };
            addBlocksBtn.Click += (_, __) => OnAddBlocksClicked();

            var favoriteBtn = new Eto.Forms.Button { Text = "Favorite" };
            favoriteBtn.Click += (_, __) => OnAddFavoriteClicked();

            var buttonRow = new DynamicLayout
            {
                Spacing = new Size(2, 0),
                Padding = new Padding(4)
            };
            buttonRow.BeginHorizontal();
            buttonRow.Add(addGroupBtn, true);
            buttonRow.Add(addBlocksBtn, true);
            buttonRow.Add(favoriteBtn, true);
            buttonRow.EndHorizontal();

            // Groups are bound by property name: the header shows Group.Name, and the expander
            // follows Group.IsExpanded and builds its content lazily through CreateGroupContent.
            var draggableGroups = new DraggableLayoutBuilder(_groups)
                .AddText(nameof(Group.Name), LabelFont.Header, true)
                .AddExpander(
                    g => CreateGroupContent(g as Group),
                    nameof(Group.IsExpanded)
                )
                .AddDeleteButton(
                    btn => OnDeleteGroup(btn),
                    btn =>
                    {
                        var g = btn.Tag as Group;
                        return g != null && g.IsFavorites;
                    }
                )
                .Build();

            var scrollable = new Scrollable
            {
                Content = draggableGroups,
                Border = BorderType.None,
                ExpandContentWidth = true
            };

            var container = new DynamicLayout
            {
                Width = LeftWidth
            };
            container.BeginVertical();
            container.Add(buttonRow);
            container.Add(scrollable, yscale: true);
            container.EndVertical();

            return container;
        }

        /// <summary>
        /// Builds one group's list of sets with single selection bound to each set's Selected flag;
        /// the sets' delete callback is passed a constant false.
        /// </summary>
        private Control CreateGroupContent(Group g)
        {
            if (g == null) return new Eto.Forms.Panel();

            var draggableSets = new DraggableLayoutBuilder(g.BlocksSets)
                .AddText(nameof(BlocksSet.Name), LabelFont.Header, true)
                .AddExpander(
                    bs => CreateBlocksSetContent(bs as BlocksSet),
                    nameof(BlocksSet.IsExpanded)
                )
                .EnableSingleSelection(nameof(BlocksSet.Selected))
                .AddDeleteButton(
                    btn => OnDeleteBlocksSet(btn, g),
                    btn => false
                )
                .Build();

            // The favorites list gets no drag group and no drop handler. Ordinary groups share one
            // drag group, and a set dropped in from another group gets its ParentGroup repointed
            // here before the library is saved.
            if (!g.IsFavorites)
            {
                draggableSets.DragGroupName = BlocksSetsDragGroup;
                draggableSets.ItemDroppedFromForeign += (s, args) =>
                {
                    if (args.DroppedItem is BlocksSet set)
                    {
                        set.ParentGroup = g;
                        SaveLibrary();
                    }
                };
            }

            return draggableSets;
        }

        /// <summary>
        /// Shows a gray count line under an expanded set, for example "  3 blocks", "  1 block" or
        /// "  0 blocks". It keeps the count current through a CollectionChanged handler that is
        /// detached when the popup closes.
        /// </summary>
        private Control CreateBlocksSetContent(BlocksSet bs)
        {
            if (bs == null) return new Eto.Forms.Panel();

            var stringBinding = new StringBinding();
            stringBinding.Text = $"  {bs.Blocks.Count} block{(bs.Blocks.Count == 1 ? "" : "s")}";

            var label = new LabelBuilder(stringBinding)
                .AddStyle(LabelFont.Small)
                .SetTextColor(Eto.Drawing.Colors.Gray)
                .Build();

            NotifyCollectionChangedEventHandler countHandler = (s, e) =>
            {
                stringBinding.Text = $"  {bs.Blocks.Count} block{(bs.Blocks.Count == 1 ? "" : "s")}";
                label.UpdateText();
            };
            bs.Blocks.CollectionChanged += countHandler;
            _unsubscribeActions.Add(() => bs.Blocks.CollectionChanged -= countHandler);

            return label;
        }

        // ============================================
        // RIGHT PANEL
        // ============================================
        private Control CreateRightPanel()
        {
            // The header shows this placeholder until UpdateRightPanel writes the active set's
            // name into its binding.
            _headerLabel = new LabelBuilder("Select a Blocks set")
                .AddStyle(LabelFont.Title)
                .SetTextColor(Eto.Drawing.Colors.DimGray)
                .SetTextAlignment(TextAlignment.Center)
                .Build();

            var headerBar = new DynamicLayout
            {
                Padding = new Padding(8, 6)
            };
            headerBar.BeginHorizontal();
            headerBar.Add(_headerLabel, true);
            headerBar.EndHorizontal();

            // The grid goes here; UpdateRightPanel swaps its Content rather than rebuilding the
            // scrollable.
            _rightContentPanel = new Panel { Padding = new Padding(0) };

            var rightScrollable = new Scrollable
            {
                Content = _rightContentPanel,
                Border = BorderType.None,
                ExpandContentWidth = true
            };

            var commitBtn = new Eto.Forms.Button { Text = "Commit" };
            commitBtn.Click += (_, __) => OnCommitClicked();

            var cancelBtn = new Eto.Forms.Button { Text = "Cancel" };
            cancelBtn.Click += (_, __) => OnCancelClicked();

            var settingsBtn = new Eto.Forms.Button { Text = "⚙" };
            settingsBtn.ToolTip = "Library settings";
            settingsBtn.Click += (_, __) => OnSettingsClicked();

            var bottomBar = new DynamicLayout
            {
                Spacing = new Size(4, 0),
                Padding = new Padding(8, 6)
            };
            bottomBar.BeginHorizontal();
            bottomBar.Add(settingsBtn, false);
            bottomBar.AddSpace(true);
            bottomBar.Add(cancelBtn, false);
            bottomBar.Add(commitBtn, false);
            bottomBar.EndHorizontal();

            var container = new DynamicLayout
            {
                Width = RightWidth
            };
            container.BeginVertical();
            container.Add(headerBar);
            container.Add(rightScrollable, yscale: true);
            container.Add(bottomBar);
            container.EndVertical();

            return container;
        }

        /// <summary>
        /// Refreshes the header, then rebuilds the right panel for one of three cases: no active
        /// set leaves the panel empty, an active set with zero blocks shows a placeholder, and
        /// otherwise a thumbnail grid is built. It returns early if the panels have not been
        /// created yet.
        /// </summary>
        private void UpdateRightPanel()
        {
            if (_headerLabel != null)
            {
                // Falls back to the placeholder when there is no active set or its name binding is
                // null.
                _headerLabel.StringBinding.Text = _activeBlocksSet?.Name?.Text ?? "Select a Blocks set";
                _headerLabel.UpdateText();
            }

            if (_rightContentPanel == null) return;

            if (_activeBlocksSet == null || _activeBlocksSet.Blocks.Count == 0)
            {
                if (_activeBlocksSet != null && _activeBlocksSet.Blocks.Count == 0)
                {
                    var emptyLabel = new LabelBuilder("No blocks in this set yet.")
                        .AddStyle(LabelFont.Small)
                        .SetTextColor(Eto.Drawing.Colors.Gray)
                        .SetTextAlignment(TextAlignment.Center)
                        .Build();
                    _rightContentPanel.Content = emptyLabel;
                }
                else
                {
                    _rightContentPanel.Content = null;
                }
                return;
            }

            var gridLayout = new DynamicLayout
            {
                Spacing = new Size(TileSpacing, TileSpacing),
                Padding = new Padding(TileSpacing)
            };

            gridLayout.BeginVertical();

            int columnIndex = 0;
            bool inRow = false;

            // Entries that are not BlockEntry are skipped without taking a cell. Example with six
            // blocks: four tiles fill the first row, which is closed with a stretching space; the
            // last two open a second row.
            foreach (var blockObj in _activeBlocksSet.Blocks)
            {
                if (!(blockObj is BlockEntry be)) continue;

                if (columnIndex == 0)
                {
                    gridLayout.BeginHorizontal();
                    inRow = true;
                }

                var tile = new BlockThumbnailTile(be.ThumbnailPath, be.BlockDefinitionName, TileSize);

                // The set and entry are captured now, so a delete always removes from the set this
                // tile was built for, even if the active set changes later. The remove raises the
                // set's CollectionChanged event, and ActiveSetBlocksChanged then rebuilds the
                // grid.
                var capturedSet = _activeBlocksSet;
                var capturedEntry = be;
                tile.DeleteRequested += (_, __) =>
                {
                    if (capturedSet.Blocks.Contains(capturedEntry))
                        capturedSet.Blocks.Remove(capturedEntry);
                    SaveLibrary();
                };

                gridLayout.Add(tile, false);
                columnIndex++;

                if (columnIndex >= Columns)
                {
                    gridLayout.AddSpace(true);
                    gridLayout.EndHorizontal();
                    inRow = false;
                    columnIndex = 0;
                }
            }

            // A partial last row is padded with scaling empty cells up to Columns. In the
            // six-block example, two empty cells are added, so those tiles keep the same column
            // widths as a full row.
            if (inRow)
            {
                while (columnIndex < Columns)
                {
                    gridLayout.Add(null, true);
                    columnIndex++;
                }
                gridLayout.EndHorizontal();
            }

            // Stretches vertically so the rows stay at the top of the scroll area.
            gridLayout.AddSpace(yscale: true);

            gridLayout.EndVertical();

            _rightContentPanel.Content = gridLayout;
        }

        // ============================================
        // LEFT PANEL ACTIONS
        // ============================================
        private void OnAddGroupClicked()
        {
            // The new group is appended after any existing groups and saved at once.
            var group = new Group
            {
                Name = new StringBinding { Text = $"Group {NextGroupNumber():D2}" }
            };
            _groups.Add(group);
            SaveLibrary();
        }

        /// <summary>
        /// Finds the highest number among non-favorites groups named "Group n" and adds one.
        /// Example: "Group 03", "Group 7" and "Misc" give 8, shown as "Group 08"; with no matching
        /// names the result is 1.
        /// </summary>
        private int NextGroupNumber()
        {
            int next = 0;
            foreach (var obj in _groups)
                if (obj is Group g && !g.IsFavorites)
                {
                    string name = g.Name?.Text ?? "";
                    if (name.StartsWith("Group ", StringComparison.Ordinal) &&
                        int.TryParse(name.Substring(6), out int n))
                        next = SWMath.Max(next, n);
                }
            return next + 1;
        }

        /// <summary>
        /// Picks blocks from the viewport and adds them as a new set in the first ordinary group.
        /// If there is no active document, it returns before the popup is hidden.
        /// </summary>
        private void OnAddBlocksClicked()
        {
            var targetGroup = GetFirstNonFavoritesGroup();
            if (targetGroup == null)
            {
                Rhino.UI.Dialogs.ShowMessage(
                    "Add a group first before adding blocks.",
                    "Scatter Library");
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // Hides the popup so the viewport can be picked in; the finally block shows it again
            // on every path out of the try, including cancel and the early returns.
            Popup.Hide(false);

            try
            {
                var go = new Rhino.Input.Custom.GetObject();
                go.SetCommandPrompt("Select block instances to add to library");
                go.GeometryFilter = ObjectType.InstanceReference;
                go.SubObjectSelect = false;
                go.GroupSelect = true;
                // Requires at least one instance and allows any number; group selection picks up
                // every member of a grouped selection.
                go.GetMultiple(1, 0);

                if (go.CommandResult() != Result.Success) return;

                // Keyed by definition index, so three instances of the same block produce a single
                // entry.
                var uniqueDefinitions = new Dictionary<int, InstanceDefinition>();
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var obj = go.Object(i).Object() as InstanceObject;
                    if (obj == null) continue;

                    var def = obj.InstanceDefinition;
                    if (def == null || def.IsDeleted) continue;

                    uniqueDefinitions[def.Index] = def;
                }

                if (uniqueDefinitions.Count == 0) return;

                var newSet = new BlocksSet
                {
                    Name = new StringBinding { Text = $"Blocks {NextSetNumber(targetGroup):D2}" },
                    ParentGroup = targetGroup,
                    IsExpanded = new BooleanBinding { Active = false }
                };

                foreach (var def in uniqueDefinitions.Values)
                {
                    // Each definition is rendered to a 512 by 512 thumbnail at the store's path
                    // for its name; a failed capture drops that block from the set.
                    var tPath = ScatterLibraryStore.GetThumbnailPath(def.Name);
                    bool ok = BlockCapture.CaptureBlockDefinition(doc, def, tPath, 512, 512);
                    if (!ok) continue;

                    newSet.Blocks.Add(new BlockEntry
                    {
                        BlockDefinitionName = def.Name,
                        ThumbnailPath = tPath
                    });
                }

                // Nothing is added or saved when no capture succeeded.
                if (newSet.Blocks.Count == 0)
                {
                    RhinoApp.WriteLine("No blocks captured.");
                    return;
                }

                // Handlers are wired before IsExpanded is set, so that change mirrors into
                // Selected and makes the new set the active one shown on the right.
                WireUpBlocksSet(newSet);
                targetGroup.BlocksSets.Add(newSet);
                newSet.IsExpanded.Active = true;
                SaveLibrary();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Add Blocks failed: " + ex.Message);
            }
            finally
            {
                Popup.Show(true);
            }
        }

        /// <summary>
        /// Same numbering rule as NextGroupNumber, but for "Blocks n" names within one group, so
        /// each group counts its own sets from "Blocks 01".
        /// </summary>
        private int NextSetNumber(Group g)
        {
            int next = 0;
            foreach (var obj in g.BlocksSets)
                if (obj is BlocksSet bs)
                {
                    string name = bs.Name?.Text ?? "";
                    if (name.StartsWith("Blocks ", StringComparison.Ordinal) &&
                        int.TryParse(name.Substring(7), out int n))
                        next = SWMath.Max(next, n);
                }
            return next + 1;
        }

        /// <summary>
        /// Toggles the active set's favorite flag; the favorite handler then adds it to or removes
        /// it from the favorites group and saves.
        /// </summary>
        private void OnAddFavoriteClicked()
        {
            if (_activeBlocksSet == null)
            {
                Rhino.UI.Dialogs.ShowMessage("Select a Blocks set first.", "Scatter Library");
                return;
            }

            _activeBlocksSet.IsFavorite.Active = !_activeBlocksSet.IsFavorite.Active;
        }

        /// <summary>
        /// If the active set belongs to the deleted group, it is cleared first so the right panel
        /// does not keep showing it. Sets from this group are also removed from the favorites
        /// group. This method does not remove the group from the library itself.
        /// </summary>
        private void OnDeleteGroup(CustomButton btn)
        {
            if (!(btn.Tag is Group group)) return;

            if (_activeBlocksSet != null && ReferenceEquals(_activeBlocksSet.ParentGroup, group))
            {
                UnsubscribeActiveSetBlocks();
                _activeBlocksSet = null;
                UpdateRightPanel();
            }

            var favGroup = GetFavoritesGroup();
            if (favGroup != null && !ReferenceEquals(favGroup, group))
            {
                var toRemove = new List<object>();
                foreach (var obj in favGroup.BlocksSets)
                    if (obj is BlocksSet bs && ReferenceEquals(bs.ParentGroup, group))
                        toRemove.Add(obj);
                foreach (var obj in toRemove)
                    favGroup.BlocksSets.Remove(obj);
            }

            SaveLibrary();
        }

        /// <summary>
        /// Deleting from the favorites list only clears the favorite flag, and the favorite handler
        /// removes the set from that list. Deleting from an ordinary group clears the set if it is
        /// active and removes it from favorites.
        /// </summary>
        private void OnDeleteBlocksSet(CustomButton btn, Group containerGroup)
        {
            if (!(btn.Tag is BlocksSet bs)) return;

            if (containerGroup.IsFavorites)
            {
                bs.IsFavorite.Active = false;
            }
            else
            {
                if (ReferenceEquals(_activeBlocksSet, bs))
                {
                    UnsubscribeActiveSetBlocks();
                    _activeBlocksSet = null;
                    UpdateRightPanel();
                }

                var favGroup = GetFavoritesGroup();
                if (favGroup != null && favGroup.BlocksSets.Contains(bs))
                    favGroup.BlocksSets.Remove(bs);
            }

            SaveLibrary();
        }

        /// <summary>
        /// Lets the user pick a new library folder and passes true for moving the existing library.
        /// After the move, thumbnail paths are recomputed and the grid is rebuilt so the tiles
        /// point at the new folder.
        /// </summary>
        private void OnSettingsClicked()
        {
            var folderDialog = new SelectFolderDialog
            {
                Title = "Select scatter library folder",
                Directory = ScatterLibraryStore.GetLibraryRoot()
            };

            DialogResult result;
            // If showing the dialog with the popup as owner throws, it is shown again with no
            // owner.
            try
            {
                result = folderDialog.ShowDialog(Popup);
            }
            catch
            {
                result = folderDialog.ShowDialog(null);
            }

            if (result != DialogResult.Ok) return;

            string selectedFolder = folderDialog.Directory;
            if (string.IsNullOrWhiteSpace(selectedFolder)) return;

            bool moveExisting = true;

            bool changed = ScatterLibraryStore.SetLibraryRoot(selectedFolder, moveExisting);
            if (!changed)
            {
                Rhino.UI.Dialogs.ShowMessage(
                    "Failed to change library location.",
                    "Scatter Library");
                return;
            }

            ScatterLibraryStore.RefreshThumbnailPaths(_groups);
            UpdateRightPanel();
        }

        // ============================================
        // COMMIT / CANCEL
        // ============================================
        private void OnCommitClicked()
        {
            _commitRequested = true;
            Popup.Close();
        }

        private void OnCancelClicked()
        {
            _commitRequested = false;
            Popup.Close();
        }

        /// <summary>
        /// Runs for every close, whether from Commit, Cancel, a new run or other means. It detaches
        /// all handlers, saves the library, and resets the active set and commit flag before any
        /// scatter runs.
        /// </summary>
        private void Popup_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                Interface.EndFreezeAllDraggableLayoutSelection();
            }
            catch { }

            UnsubscribeActiveSetBlocks();
            // A failing detach is ignored so the remaining actions still run; the list is then
            // cleared so a later popup starts with none.
            foreach (var unsubscribe in _unsubscribeActions)
            {
                try { unsubscribe(); } catch { }
            }
            _unsubscribeActions.Clear();

            SaveLibrary();

            // Scatters only after Commit with an active set that holds at least one block.
            bool shouldScatter = _commitRequested
                && _activeBlocksSet != null
                && _activeBlocksSet.Blocks.Count > 0;

            var setToScatter = shouldScatter ? _activeBlocksSet : null;
            _activeBlocksSet = null;
            _commitRequested = false;

            if (shouldScatter && setToScatter != null)
            {
                // Queued on the UI thread rather than run inline, so the scatter command starts
                // after this closing handler has returned.
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    DispatchScatter(setToScatter);
                });
            }
        }

        /// <summary>
        /// Resolves each entry's definition by name in the active document. Names with no live
        /// definition are logged together and skipped, and nothing is dispatched if none resolve.
        /// Entries with an empty name are skipped without being counted as missing.
        /// </summary>
        private void DispatchScatter(BlocksSet set)
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return;

                var validDefs = new List<InstanceDefinition>();
                var missing = new List<string>();

                foreach (var obj in set.Blocks)
                {
                    if (!(obj is BlockEntry entry)) continue;
                    if (string.IsNullOrEmpty(entry.BlockDefinitionName)) continue;

                    var def = doc.InstanceDefinitions.Find(entry.BlockDefinitionName, true);
                    if (def == null || def.IsDeleted)
                    {
                        missing.Add(entry.BlockDefinitionName);
                        continue;
                    }
                    validDefs.Add(def);
                }

                if (missing.Count > 0)
                    RhinoApp.WriteLine($"Scatter Library: skipped {missing.Count} missing definition(s): {string.Join(", ", missing)}");

                if (validDefs.Count == 0)
                {
                    Rhino.UI.Dialogs.ShowMessage(
                        "None of the blocks in this set exist in the active document.",
                        "Scatter Library");
                    return;
                }

                // The definitions go to Welrolor_Scatter through a static slot, which is cleared
                // again if dispatch throws.
                Welrolor_ScatterBridge.PendingDefinitions = validDefs;
                // The second argument false means the script is not echoed to the command line.
                RhinoApp.RunScript("Welrolor_Scatter", false);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Scatter dispatch failed: " + ex.Message);
                Welrolor_ScatterBridge.PendingDefinitions = null;
            }
        }
    }
}
