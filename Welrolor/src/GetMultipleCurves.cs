/*
 * Prompts for one or more curve objects and stores the picked document objects themselves, not
 * their curve geometry, in SelectionCache.RhinoObjectsCached. It then reports the count and clears
 * the document selection. Any non-success pick result is returned before the cache is written, so
 * an earlier list survives a cancelled pick.
 */
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.DocObjects;
using Welrolor.Properties;
using System.Windows.Forms;
using Rhino.UI;
using Rhino.Display;
using OsmSharp.Changesets;
using System;

namespace Welrolor
{
    [CommandStyle(Style.Hidden | Style.Transparent | Style.DoNotRepeat | Style.NotUndoable)]
    public class GetMultipleCurves : Command
    {
        public GetMultipleCurves()
        {
            Instance = this;
        }

        public static GetMultipleCurves Instance { get; private set; }

        public override string EnglishName => "Welrolor_GetMultipleCurves";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select existing curve(s) or press Enter to draw new path");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.ReferenceObjectSelect = false;
            go.EnablePreSelect(true, false);
            go.EnableHighlight(true);
            go.GetMultiple(1, 0);

            if (go.CommandResult() == Result.Cancel)
            {
                RhinoApp.WriteLine("Selection Cancelled");
            }

            if (go.CommandResult() != Result.Success) return go.CommandResult();
            
            SelectionCache.RhinoObjectsCached = go.Objects().Select(x => x.Object()).ToList();

            RhinoApp.WriteLine($"{SelectionCache.RhinoObjectsCached.Count} no. of Curves added");

            Runtime.Busy = true;
            // The cached list holds the objects rather than the selection, so deselecting every
            // object afterwards leaves it intact. Runtime.Busy is set only for the span of this
            // call.
            doc.Objects.UnselectAll();
            Runtime.Busy = false;

            return Result.Success;
        }
    }
}
