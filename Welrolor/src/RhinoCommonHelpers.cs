/*
 * Wraps RhinoCommon calls used by the commands. It copies the document sun into the shared shader
 * data, refreshes the cached unit, asks the user to pick one or two curves and turns them into
 * polylines. It also zooms to an object and builds or reads layer paths separated by "::".
 * Everything works on RhinoDoc.ActiveDoc and the static Runtime state, so a document must be open.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using UI;


using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Rhino.Input;

namespace Welrolor
{
    internal class RhinoCommonHelpers
    {
        #region SUN

        // Update Welrolor's Sun Direction
        public static void UpdateSunDirection(object sender, System.EventArgs e)
        {
            // The (object, EventArgs) signature lets this be hooked to an event; it overwrites
            // only slot 0 of SunDirection, with w set to 1.
            var RhinoSunLight = RhinoDoc.ActiveDoc.Lights.Sun;
            var RhinoSunVector = RhinoSunLight.Vector;
            Runtime.ShapeData.SunDirection[0] = new OpenGL.Vec4((float)RhinoSunVector.X, (float)RhinoSunVector.Y, (float)RhinoSunVector.Z, 1.0f);
        }
        #endregion

        /// <summary>
        /// Refreshes the cached document unit from the active document.
        /// </summary>
        public static void CheckUnit()
        {
            Runtime.DocumentUnit.Unit = ShapeUIHelpers.GetDocumentUnit();
        }

        #region GET

        /// <summary>
        /// Outputs get empty polylines first because out parameters must be set before the early
        /// Cancel or Failure returns; any result other than a picked object, such as pressing
        /// Escape, yields Cancel.
        /// </summary>
        public static Result GetTwoPolyline(out Polyline curveAPlyline, out Polyline curveBPlyline)
        {
            //Get the first curve in command line interface
            curveAPlyline = new Polyline();
            curveBPlyline = new Polyline();

            var go = new GetObject();
            go.SetCommandPrompt("Select CurveA");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.EnablePreSelect(true, true);
            var obj_result = go.Get();
            if (obj_result != GetResult.Object)
                return Result.Cancel;

            Curve curveA = go.Object(0).Curve();
            if (curveA == null)
                return Result.Failure;

            //Get the second curve in command line interface.
            RhinoDoc.ActiveDoc.Objects.UnselectAll();
            // With the first curve unselected, this redraw clears its highlight, and the second
            // pick, which allows pre-selection, cannot take it again as CurveB.
            RhinoDoc.ActiveDoc.Views.Redraw();

            var go2 = new GetObject();
            go2.EnablePreSelect(false, false);
            go2.SetCommandPrompt("Select CurveB");
            go2.GeometryFilter = ObjectType.Curve;
            go2.SubObjectSelect = false;
            go2.EnablePreSelect(true, true);
            var obj_result2 = go2.Get();
            if (obj_result2 != GetResult.Object)
                return Result.Cancel;

            Curve curveB = go2.Object(0).Curve();

            // Conversion happens only after both picks succeed, so a cancelled second pick leaves
            // both outputs empty.
            curveAPlyline = Geometry.ToPolyline(curveA);
            curveBPlyline = Geometry.ToPolyline(curveB);

            return Result.Success;
        }

        public static Result GetOnePolyline(out Polyline curveAPlyline)
        {
            //Get the first curve in command line interface
            curveAPlyline = new Polyline();
            var go = new GetObject();
            go.SetCommandPrompt("Select CurveA");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.EnablePreSelect(true, true);
            var obj_result = go.Get();
            if (obj_result != GetResult.Object)
                return Result.Cancel;

            Curve curveA = go.Object(0).Curve();
            if (curveA == null)
                return Result.Failure;

            // The curve is unselected and the views redrawn before conversion, which clears its
            // highlight.
            RhinoDoc.ActiveDoc.Objects.UnselectAll();
            RhinoDoc.ActiveDoc.Views.Redraw();

            curveAPlyline = Geometry.ToPolyline(curveA);

            return Result.Success;
        }
        #endregion

        public static void ZoomToObjRef(System.Guid id)
        {
            RhinoObject found = RhinoDoc.ActiveDoc.Objects.FindId(id);
            ObjRef objref = found == null ? null : new ObjRef(found);
            if (objref == null)
            {
                return;
            }
            Rhino.Geometry.Point point = objref.Point();
            RhinoObject rhObj = objref.Object();

            // A point object has a zero-size bounding box, so it gets an 8 by 8 by 8 box centred
            // on it; other objects zoom to their own geometry bounds.
            if (point != null)
            {
                Interval interval = new Interval(-4.0, 4.0);
                var box = new Box(new Plane(point.Location, Vector3d.ZAxis), interval, interval, interval);
                RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.ZoomBoundingBox(box.BoundingBox);
            }
            else if (rhObj != null)
            {
                RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.ZoomBoundingBox(rhObj.Geometry.GetBoundingBox(false));
            }
        }

        #region Layers
        /// <summary>
        /// Example: "A::B::C" splits into A, B and C. Each missing name is added, C with layerColor
        /// and A and B in white. B's parent is then set to A and C's to B, and C is returned. Names
        /// are looked up across the whole document, so any existing layer with a matching name is
        /// reused.
        /// </summary>
        public static Layer CreateLayerFromString(string layerPath, Color layerColor)
        {
            string[] layerName = layerPath.Split(new string[] { "::" }, System.StringSplitOptions.None);
            List<Layer> newLayer = new List<Layer>();

            for (int i = 0; i < layerName.Length; i++)
            {
                Layer layer = RhinoDoc.ActiveDoc.Layers.FindName(layerName[i]);
                if (layer == null)
                {
                    int index = RhinoDoc.ActiveDoc.Layers.Add(layerName[i], i == layerName.Length - 1 ? layerColor : System.Drawing.Color.White);
                    layer = RhinoDoc.ActiveDoc.Layers.FindIndex(index);

                }
                newLayer.Add(layer);
                if (i > 0)
                {
                    layer.ParentLayerId = newLayer[i - 1].Id;
                }
            }

            return newLayer.Last();
        }


        public static string GetLayerFullPathFromLayer(Layer layer)
        {
            if (layer == null)
                return "";

            var names = new List<string>();
            var currentLayer = layer;
            // Walks parent ids up to a top-level layer, collecting ancestor names from nearest to
            // farthest.
            while (currentLayer != null && currentLayer.ParentLayerId != System.Guid.Empty)
            {
                currentLayer = RhinoDoc.ActiveDoc.Layers.FindId(currentLayer.ParentLayerId);
                string name = currentLayer.Name;
                names.Add(name);

            }
            // Example: C under B under A collects B, A, which reversed to A, B yields "A::B::C". A
            // top-level layer gives only its own name.
            names.Reverse();

            string fullChildName = "";
            for (int i = 0; i < names.Count; i++)
            {
                fullChildName += names[i];
                fullChildName += "::";
            }
            fullChildName += layer.Name;
            return fullChildName;
        }
        #endregion
    }
}
