/*
 * Prompts for one or more Brep objects, converting any extrusion to a Brep, and replaces
 * SelectionCache.BrepsCached with the result before asking for a base point that goes to
 * SelectionCache.PointCached. The two caches are written in that order. A cancelled object pick
 * leaves both untouched, while a cancelled point pick still leaves the new Breps cached.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.DocObjects;
using Welrolor.Properties;
using Rhino.UI;
using Rhino.Display;


namespace Welrolor
{
    [CommandStyle(Style.Hidden | Style.Transparent | Style.DoNotRepeat | Style.NotUndoable)]
    public class GetMultipleBrepsWithBasePoint : Command
    {
        public GetMultipleBrepsWithBasePoint()
        {
            Instance = this;
        }

        public static GetMultipleBrepsWithBasePoint Instance { get; private set; }

        public override string EnglishName => "Welrolor_GetMultipleBrepsWithBasePoint";

        /// <summary>
        /// A cancelled base point caches Point3d.Unset and ends the command with the prompt's
        /// result.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select Upstand Geometries");
            go.GeometryFilter = ObjectType.Brep;
            go.SubObjectSelect = false;
            go.ReferenceObjectSelect = false;
            go.EnablePreSelect(true, false);
            go.EnableHighlight(true);
            // At least one object is required, and a maximum of 0 sets no upper limit.
            go.GetMultiple(1, 0);

            if (go.CommandResult() == Result.Cancel)
            {
                RhinoApp.WriteLine("Selection Cancelled");
            }

            // The Cancel branch above only prints. This line returns any non-success result,
            // Cancel included, before the cache is touched.
            if (go.CommandResult() != Result.Success) return go.CommandResult();

            var Breps = new List<Brep>();

            foreach (var item in go.Objects())
            {
                GeometryBase RecievedGeometry = item.Object().Geometry;

                if (RecievedGeometry is Extrusion extrusion) { Breps.Add(extrusion.ToBrep()); continue; }
                if (RecievedGeometry is Brep brep) Breps.Add(brep);
            }

            SelectionCache.BrepsCached = Breps;

            // The count is of the Breps collected, so geometry that is neither an Extrusion nor a
            // Brep is left out of it.
            RhinoApp.WriteLine($"{SelectionCache.BrepsCached.Count} no. of Breps added");

            var getPoint = new GetPoint();
            getPoint.SetCommandPrompt("Select Brep Base Point");
            getPoint.Get();
            SelectionCache.PointCached = getPoint.Point();
            if (getPoint.CommandResult() != Result.Success) return getPoint.CommandResult();

            return Result.Success;
        }
    }
}
