/*
 * Prompts for a single curve object and caches its curve geometry in SelectionCache.CurveCached,
 * then prompts for a base point stored in SelectionCache.PointCached. A cancelled curve pick
 * returns before either cache is written. A cancelled point pick leaves the new curve cached, and
 * only a full success prints the confirmation.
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

namespace Welrolor
{
    [CommandStyle(Style.Hidden | Style.Transparent | Style.DoNotRepeat | Style.NotUndoable)]
    public class GetSingleCurveWithBasePoint : Command
    {
        public GetSingleCurveWithBasePoint()
        {
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static GetSingleCurveWithBasePoint Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "Welrolor_GetSingleCurveWithBasePoint";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var getCurve = new GetObject();
            getCurve.SetCommandPrompt("Select Profile Curve");
            getCurve.GeometryFilter = ObjectType.Curve;
            getCurve.SubObjectSelect = false;
            getCurve.ReferenceObjectSelect = false;
            getCurve.EnablePreSelect(true, false);
            getCurve.EnableHighlight(true);
            getCurve.Get();

            if (getCurve.CommandResult() == Result.Cancel)
            {
                RhinoApp.WriteLine("Selection Cancelled");
            }

            if (getCurve.CommandResult() != Result.Success) return getCurve.CommandResult();


            ObjRef objRef = getCurve.Object(0);
            // The geometry filter limits picks to curves, so the as-cast yields the picked curve;
            // geometry of another type would cache null.
            SelectionCache.CurveCached = objRef.Object().Geometry as Curve;
            // With false as the second argument, ObjectTable.Select deselects the picked object,
            // and its returned success flag is what gets written to the command line.
            RhinoApp.WriteLine($"{doc.Objects.Select(objRef, false)}");


            var getPoint = new GetPoint();
            getPoint.SetCommandPrompt("Select Profile Curve Base Point");
            getPoint.Get();
            // A cancelled prompt caches Point3d.Unset, which the callers take as no pick.
            SelectionCache.PointCached = getPoint.Point();
            if (getPoint.CommandResult() != Result.Success) return getPoint.CommandResult();

            RhinoApp.WriteLine("Profile Curve added");

            return Result.Success;
        }
    }
}
