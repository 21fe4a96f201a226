/*
 * Removes a point from the hovered curve's control matrices as soon as the mode starts, shows the
 * rebuilt curve, and then waits for one Get to confirm or cancel the change. Initiate copies the
 * matrices and the slope-segment parameters first. It then applies the removal and recomputes the
 * slope segments, first against the old curve geometry and then against the new display curve. A
 * picked point records undo and commits the modified slope segments and curve geometry. Cancel
 * puts the copied matrices back, clears the preview and disables the edit mode.
 */
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input.Custom;
using System.Collections.Generic;
using System.Linq;
using static Welrolor.Runtime;
using Rhino.Input;

namespace Welrolor
{
  public class RemovePointMode : Dragging
  {
    /// <summary>
    /// Copy taken in Initiate before RemovePoint runs; it becomes the CurveMatrices again on
    /// cancel.
    /// </summary>
    CurveMatrices CurveMatricesOriginal = null;
    /// <summary>
    /// Never reassigned in this class, so OnCalculateBoundingBox always adds this same box.
    /// </summary>
    BoundingBox _boundingBox = new BoundingBox();


    public RemovePointMode() : base()
    {
      EnableTransparentCommands(true);
      PermitElevatorMode(0);
      EnableObjectSnapCursors(false);
      PermitConstraintOptions(false);
      SetCommandPrompt(ShapeStrings.Shaping);
    }

    protected override void OnDragging(GetPointMouseEventArgs e)
    {
    }

    protected override void OnCalculateBoundingBox(object sender, CalculateBoundingBoxEventArgs e) => e.IncludeBoundingBox(_boundingBox);

    protected override void OnDynamicDraw(GetPointDrawEventArgs e)
    {
      base.OnDynamicDraw(e);
    }

    public override void Finish()
    {
      base.Finish();
    }

    internal override bool Initiate(System.EventHandler<CustomUndoEventArgs> undo)
    {
      // Precondition: a curve is hovered and its binding is a FeatureBase, since every following
      // line dereferences the result.
      _featureBase = WelrolorCurveMouseInteractions.CurveHovered.Binding as FeatureBase;
      CurveMatricesOriginal = new CurveMatrices(_featureBase.CurveMatrices);
      // Slope parameters are captured before RemovePoint so that UpdateSlopeSegmentsDomains can
      // map them onto the reduced matrices; the second output list is discarded.
      Sketching.MemorizeSegmentSetSlopeParam(_featureBase.CurveMatrices, out List<double> slopeParams, out List<double> _);

      _featureBase.CurveMatrices.RemovePoint();
      // Segments are first fitted to the hovered curve's existing geometry and remapped using the
      // first hovered address, and only then refitted to the new display curve.
      _featureBase.CurveMatrices.UpdateSlopeSegments(WelrolorCurveMouseInteractions.CurveHovered.CurveGeometry);
      _featureBase.CurveMatrices.UpdateSlopeSegmentsDomains(WelrolorCurveMouseInteractions.CurveHovered.CurveGeometry, slopeParams, _featureBase.CurveMatrices.HoveredAddress[0]);
      _featureBase.ModifiedCurve = _featureBase.CurveMatrices.CreateDisplayCurve();
      _featureBase.CurveMatrices.UpdateSlopeSegments(_featureBase.ModifiedCurve);
      _featureBase.Boundary?.UpdateBoundary();
      _featureBase.CurveMatrices.ReloadDisplay();
      WelrolorCurveMouseInteractions.HoverToCPSegment(_featureBase.CurveMatrices);
      // Blocks until the user picks, cancels or ends the get some other way; only Point and Cancel
      // are handled below.
      GetResult result = Get(true);

      if (result == GetResult.Point)
      {
        // Undo is recorded before the committed changes so that the removal can be reverted as one
        // step.
        BeginUndoRecord(undo);
        _featureBase.CurveMatrices.UpdateSlopeSegments(_featureBase.ModifiedCurve);

        if (_featureBase.CurveMatrices?.SlopeSegmentsModified != null)
        {
          // A new collection built from the modified segments replaces SlopeSegments before the
          // modified slot is cleared.
          _featureBase.CurveMatrices.SlopeSegments = [.. _featureBase.CurveMatrices.SlopeSegmentsModified.Select(x => x)];
        }
        _featureBase.CurveMatrices.SlopeSegmentsModified = null;
        WelrolorCurveMouseInteractions.CurveHovered.UpdateCurveGeometry(_featureBase.ModifiedCurve);
        WelrolorCurveMouseInteractions.CurveHovered.Binding.Hovered = true;
        _featureBase.ModifiedCurve = null;
        _featureBase.Reset();
        return true;
      }

      if (result == GetResult.Cancel)
      {
        // Restoring the snapshot undoes the removal, because RemovePoint changed only the working
        // matrices.
        _featureBase.CurveMatrices = CurveMatricesOriginal;
        _featureBase.ModifiedCurve = null;
        _featureBase.Boundary?.UpdateBoundary();
        _featureBase.Reset();
        _featureBase.CurveMatrices.SlopeSegmentsModified = null;
        WelrolorCurveMouseInteractions.CurveHovered?.Binding.OnMouseLeave(Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
        Runtime.WelrolorEditMode.Disable();
        RhinoDoc.ActiveDoc.Views.ActiveView.Redraw();
        Cancel();
        return false;
      }

      // Other results return false without committing or restoring anything.
      return false;
    }
  }
}
