/*
 * Owns the riblines of one path and tracks active boundary indices in ActiveRiblines, keyed by
 * BoundaryPoint.OriginalIndex. OnDraw draws riblines and slope labels only when no drag runs.
 * During a drag, the group attaches a display overlay handler on DraggingStarted and detaches it
 * on DraggingEnded, or as soon as an overlay draw finds dragging stopped. Labels sit in two
 * parallel arrays, one box and one colour per active or selected ribline. Those arrays are rebuilt
 * when the count changes and updated in place otherwise. Activation changes clear cutting offset
 * data and ask the terrain computation to rebuild boundary points and refresh the mesh.
 */
using Newtonsoft.Json;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using Rhino;

namespace Welrolor
{
    public class RiblineGroup
    {
        /// <summary>
        /// Holds boundary original indices, not list positions; one index can cover several
        /// riblines.
        /// </summary>
        public HashSet<int> ActiveRiblines { get; set; } = new HashSet<int>();
        public List<Ribline> Riblines = new List<Ribline>();
        public WelrolorPath ParentPath;

        #region Drawing
        /// <summary>
        /// Entry i labels the i-th ribline, in list order, among those Active or Selected;
        /// _textBoxColors holds the colour each box was built with.
        /// </summary>
        [JsonIgnore]
        public TextBox[] RiblineTextBoxes;
        private Color[] _textBoxColors;
        public bool _textBoxUpdated;
        private static Stopwatch _timer;
        #endregion

        /// <summary>
        /// Copies each ribline through Ribline's copy constructor; unlike the other constructor,
        /// this one attaches no drag handlers and starts with an empty ActiveRiblines set.
        /// </summary>
        public RiblineGroup(RiblineGroup riblineGroup)
        {
            Riblines = riblineGroup.Riblines.Select(x => new Ribline(x)).ToList();
            ParentPath = riblineGroup.ParentPath;
        }

        /// <summary>
        /// The edit mode keeps this group referenced through these handlers until UnsubscribeEvents
        /// removes them.
        /// </summary>
        public RiblineGroup(WelrolorPath parentPath)
        {
            ParentPath = parentPath;
            InitializeEvents();
        }

        private Color GetSlopeLabelColor(Ribline r)
        {
            // Matches DrawRiblines: selected ribs are drawn in HighlightColor, active ones in
            // blue.
            return r.Selected ? Runtime.Presets.Colors.HighlightColor : Runtime.Presets.Colors.HighlightColorBlue;
        }

        #region Events
        public void InitializeEvents()
        {
            Runtime.WelrolorEditMode.DraggingStarted += this.WelrolorEditMode_DraggingStarted;
            Runtime.WelrolorEditMode.DraggingEnded += this.WelrolorEditMode_DraggingEnded;
        }

        private void WelrolorEditMode_DraggingEnded(object sender, System.EventArgs e)
        {
            DisplayPipeline.DrawOverlay -= this.DrawOverlay;
        }

        private void DrawOverlay(object sender, DrawEventArgs e)
        {
            // Fallback detach: once dragging has stopped, the next overlay draw removes this
            // handler and draws nothing.
            if (!Runtime.WelrolorEditMode.Dragging)
            {
                DisplayPipeline.DrawOverlay -= this.DrawOverlay;
                return;
            }
            DrawRiblines(e);
        }

        private void WelrolorEditMode_DraggingStarted(object sender, System.EventArgs e)
        {
            // Removing first keeps a single subscription if DraggingStarted fires twice; otherwise
            // the group would draw twice per frame.
            DisplayPipeline.DrawOverlay -= this.DrawOverlay;
            DisplayPipeline.DrawOverlay += this.DrawOverlay;
        }
        #endregion

        #region Drawing
        /// <summary>
        /// Initializes and draws the TextBox of every active or selected Ribline.
        /// </summary>
        /// <param name="e">The DrawEventArgs ot the drawing event.</param>
        public void InitializeRiblineTextBoxes(DrawEventArgs e)
        {
            // Get the riblines that should be drawn
            List<Ribline> drawableRiblines = Riblines.Where(r => r.Active || r.Selected).ToList();

            // If there are no drawable riblines, clear the arrays and return
            if (drawableRiblines.Count == 0)
            {
                // Empty arrays rather than null, so the update path sees length 0 and rebuilds
                // only when some ribline becomes drawable.
                RiblineTextBoxes = new TextBox[0];
                _textBoxColors = new Color[0];
                return;
            }

            // Convert the unit of the text
            UI.Units.ConvertUnit(Runtime.ShapeData.FontSize.CurrentValue / 2, Runtime.ShapeData.FontSize.Unit, Runtime.DocumentUnit.Unit, out double convertedFont);

            // Init the arrays
            RiblineTextBoxes = new TextBox[drawableRiblines.Count];
            // Colours are kept beside the boxes so UpdateRiblineTextBoxes can tell when a box must
            // be recreated.
            _textBoxColors = new Color[drawableRiblines.Count];

            // Create a TextBox for each drawable Ribline
            for (int i = 0; i < drawableRiblines.Count; i++)
            {
                Ribline r = drawableRiblines[i];
                NurbsCurve riblinePolyline = r.RibPolyline.ToNurbsCurve();
                Color color = GetSlopeLabelColor(r);
                // The label is built from the rib polyline converted to a NURBS curve, using half
                // the configured font size in document units.
                RiblineTextBoxes[i] = TextBox.CreateSlopeTextBox(convertedFont, riblinePolyline, color, e);
                _textBoxColors[i] = color;
            }
        }

        /// <summary>
        /// Updates the TextBox of every active or selected Ribline.
        /// </summary>
        /// <param name="e">The DrawEventArgs ot the drawing event.</param>
        public void UpdateRiblineTextBoxes(DrawEventArgs e)
        {
            List<Ribline> drawableRiblines = Riblines.Where(r => r.Active || r.Selected).ToList();

            // Everything is rebuilt when the arrays are missing or the count differs, e.g. two
            // boxes but three drawable riblines; with equal counts, entries are matched by
            // position.
            if (RiblineTextBoxes == null || RiblineTextBoxes.Length != drawableRiblines.Count)
            {
                InitializeRiblineTextBoxes(e);
                return;
            }

            UI.Units.ConvertUnit(Runtime.ShapeData.FontSize.CurrentValue / 2, Runtime.ShapeData.FontSize.Unit, Runtime.DocumentUnit.Unit, out double convertedFont);

            for (int i = 0; i < drawableRiblines.Count; i++)
            {
                Ribline r = drawableRiblines[i];
                NurbsCurve riblinePolyline = r.RibPolyline.ToNurbsCurve();
                Color color = GetSlopeLabelColor(r);

                // If the color changed, recreate that textbox
                if (_textBoxColors[i] != color)
                {
                    // A colour change, e.g. a rib becoming selected, needs a new box; with the
                    // same colour, only height, text, bounds and anchor point are refreshed from
                    // the current polyline.
                    RiblineTextBoxes[i] = TextBox.CreateSlopeTextBox(convertedFont, riblinePolyline, color, e);
                    _textBoxColors[i] = color;
                }
                else
                {
                    TextBox tb = RiblineTextBoxes[i];
                    tb.TextHeight = convertedFont;
                    tb.TextBound = TextBox.GetTextBoxSlopeBounds(convertedFont, riblinePolyline, 
                        e, out string text, out Point3d referencedPoint);
                    tb.Text = text;
                    tb.ReferencedPoint = referencedPoint;
                }
            }
        }

        /// <summary>
        /// Implements UnsubscribeEvents. Unsubscribes all events.
        /// </summary>
        public void UnsubscribeEvents()
        {
            // Removing handlers that are not attached has no effect, so repeated calls change
            // nothing.
            Runtime.WelrolorEditMode.DraggingStarted -= this.WelrolorEditMode_DraggingStarted;
            Runtime.WelrolorEditMode.DraggingEnded -= this.WelrolorEditMode_DraggingEnded;
            DisplayPipeline.DrawOverlay -= this.DrawOverlay;
        }

        /// <summary>
        /// Draws every Ribline
        /// </summary>
        /// <param name="e">The DrawEventArgs that holds the display</param>
        private void DrawRiblines(DrawEventArgs e)
        {
            // With no terrain, nothing is drawn and labels are not updated.
            if (Runtime.ShapeData.Terrain.Count == 0)
            {
                return;
            }

            if (Riblines?.Count > 0)
            {
                // Paths whose layer comes after the active layer in calculation order draw no ribs
                // and no labels.
                Runtime.ShapeData.GetActiveLayer(out int activeLayerPosition);
                //Dont highlight any riblines if under the active computation layer
                if ((ParentPath.ParentLayer.GetPositionInLayerCalculation()) > activeLayerPosition)
                {
                    return;
                }

                bool isPathLocked = ParentPath.Locked.Active;
                foreach (Ribline r in Riblines)
                {
                    // The clean terrain view overrides lock and selection styling: every rib is a
                    // plain dotted line.
                    if (Runtime.ShowCleanTerrain)
                    {
                        e.Display.DrawDottedPolyline(r.RibPolyline, Runtime.Presets.Colors.CurveColor, false);
                    }
                    else if (isPathLocked)
                    {
                        // Locked paths use the curve colour at alpha 110 of 255.
                        System.Drawing.Color lockedColor = System.Drawing.Color.FromArgb(110, Runtime.Presets.Colors.CurveColor);
                        e.Display.DrawDottedPolyline(r.RibPolyline, lockedColor, false);
                    }
                    else
                    {
                        // A selected rib gets a 4 pixel highlight, and the active check below
                        // still runs: a selected active rib gets a blue line over it, a selected
                        // inactive one a dotted line.
                        if (r.Selected)
                        {
                            e.Display.DrawPolyline(r.RibPolyline, Runtime.Presets.Colors.HighlightColor, 4);
                        }

                        if (r.Active && !ParentPath.Locked.Active)
                        {
                            e.Display.DrawPolyline(r.RibPolyline, Runtime.Presets.Colors.HighlightColorBlue, 2);
                        }
                        else
                        {
                            e.Display.DrawDottedPolyline(r.RibPolyline, Runtime.Presets.Colors.CurveColor, false);
                        }
                    }                    
                }
            }

            // Labels are updated even on locked paths, so the arrays keep pace with the riblines,
            // but they are drawn only when the path is unlocked.
            UpdateRiblineTextBoxes(e);

            // If path is locked, don't display any ribline text box
            if (ParentPath.Locked.Active)
            {
                return;
            }

            // Draw the textboxes
            if (RiblineTextBoxes != null)
            {
                foreach (TextBox tb in RiblineTextBoxes)
                {
                    tb?.OnDraw(e);
                }
            }
        }

        /// <summary>
        /// Draws this ribline group.
        /// </summary>
        /// <param name="e"></param>
        public void OnDraw(DrawEventArgs e) 
        {
            // Skipped during a drag because the overlay handler draws the group then.
            if (Runtime.WelrolorEditMode.Dragging)
            {
                return;
            }

            DrawRiblines(e);
        }
        #endregion

        #region Change Ribline States
        /// <summary>
        /// Returns the first selected ribline in list order; SelectRibline leaves at most one
        /// selected.
        /// </summary>
        public bool GetSelectedRiblines(out Ribline selectedRibline)
        {
            selectedRibline = null;
            foreach (Ribline r in Riblines)
            {
                if (r.Selected)
                {
                    selectedRibline = r;
                    return true;
                }
            }
            return false;
        }

        public void UnselectAll()
        {
            foreach (Ribline r in Riblines)
            {
                r.Selected = false;
            }
        }

        public bool SelectRibline(Ribline selectedRibline)
        {
            if (selectedRibline.DisplayOnly)
            {
                return false;
            }

            int index = selectedRibline.BoundaryPoint.OriginalIndex;
            foreach (Ribline r in Riblines)
            {
                if (r == selectedRibline)
                {
                    // Without a boundary polyline, an error is printed and false is returned, and
                    // riblines earlier in the list have already been deselected.
                    if (r.ParentRiblineGroup.ParentPath.Boundary?.BoundaryPolyline == null)
                    {
                        RhinoApp.WriteLine("Error");
                        return false;
                    }
                    else
                    {
                        r.Selected = true;
                    }                   
                }
                else
                {
                    r.Selected = false;
                }
            }
            return true;
        }

        public bool SetRiblineInActive()
        {
            if (GetSelectedRiblines(out Ribline selectedRibline))
            {
                // Acts on every ribline sharing the selected rib's boundary index, e.g. selecting
                // any rib at index 7 clears all index 7 activations.
                int index = selectedRibline.BoundaryPoint.OriginalIndex;
                var riblinesWithIndex = Riblines.Where(r => r.BoundaryPoint.OriginalIndex == index).ToList();
                // Returns false with no changes when none at that index is active.
                if (riblinesWithIndex.Any(r => r.Active))
                {
                    foreach (Ribline r in riblinesWithIndex)
                    {
                        r.Active = false;
                    }

                    // The index leaves ActiveRiblines and the cutting offset domain before
                    // boundary points are rebuilt and a mesh update is scheduled.
                    ActiveRiblines.Remove(index);
                    ParentPath.CuttingOffset.RemoveOffsetFactorsDomain(index);
                    Runtime.ComputeTerrain.CreateBaseAndCuttingBoundaryPoints();
                    Runtime.ComputeTerrain.DelayToUpdateMesh();

                    return true;
                }
                return false;
            }
            return false;
        }

        public void SetRiblineActive(int index)
        {
            // The index is recorded even when no ribline has it.
            ActiveRiblines.Add(index);
            var riblinesWithIndex = Riblines.Where(r => r.BoundaryPoint.OriginalIndex == index).ToList();

            if (riblinesWithIndex.Count > 0)
            {
                // Only the middle rib becomes active: 5 riblines give 2, the third; 4 give 2, the
                // upper of the two middle ones; 1 gives 0.
                int half = riblinesWithIndex.Count / 2;
                riblinesWithIndex[half].Active = true;
            }
        }

        public void ClearAllRiblineActivations()
        {
            // Busy is raised only while the cutting offset's domain and factors are cleared.
            Runtime.Busy = true;
            ParentPath.CuttingOffset.CurveDomain.Clear();
            ParentPath.CuttingOffset.OffsetFactors.Clear();
            Runtime.Busy = false;
            foreach (Ribline r in Riblines)
            {
                r.Active = false;
            }

            ActiveRiblines.Clear();
            // Unlike ResetRiblineStates, this also triggers terrain recomputation.
            Runtime.ComputeTerrain.CreateBaseAndCuttingBoundaryPoints();
            Runtime.ComputeTerrain.DelayToUpdateMesh();
        }

        /// <summary>
        /// Clears selection, activation and labels without touching cutting offsets or terrain; the
        /// empty arrays make the next label update rebuild once any ribline is drawable.
        /// </summary>
        public void ResetRiblineStates()
        {
            foreach (Ribline r in Riblines)
            {
                r.Selected = false;
                r.Active = false;
            }
            this.ActiveRiblines.Clear();
            this.RiblineTextBoxes = new TextBox[0];
            this._textBoxColors = new Color[0];
        }
        #endregion
    }
}
// End of File
