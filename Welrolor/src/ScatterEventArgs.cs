/*
 * Declares two plain data holders with no behaviour: one groups an outer polyline with lists of
 * inner and union polylines, the other pairs a Ribline with a distance.
 */
using System.Collections.Generic;
using System.Drawing;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Command = Rhino.Commands.Command;
using Point = Rhino.Geometry.Point;
using Point2d = Rhino.Geometry.Point2d;

namespace Welrolor
{
  public class CuttingBoundaryGroup
  {
    public Polyline OuterCuttingBoundary { get; set; }
    /// <summary>
    /// Both lists start empty, so callers can add to them without a null check, though the public
    /// setter still lets them be replaced or nulled.
    /// </summary>
    public List<Polyline> InnerCuttingBoundaries { get; set; } = new List<Polyline>();
    public List<Polyline> InnerUnionCurves { get; set; } = new List<Polyline>();
  }

  public class RiblineDistanceData
  {
    public Ribline Ribline { get; set; }
    public double DistanceAlongPolyline { get; set; }
  }
}
