/*
 * Bakes the active terrain layer into document objects. After a rib-line mode prompt, it can add
 * patches cut from the reference topography mesh. It then adds a patch surface for each feature
 * boundary, plus the boundary polyline when curve baking is on, and adds the layer's union
 * polylines. Feature patch ids are kept in their own list so that only they are grouped. Every
 * added id also goes into one list, and that list is selected at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using static Rhino.RhinoDoc;

namespace Welrolor
{
    [CommandStyle(Style.Hidden | Style.Transparent | Style.DoNotRepeat)]
    public class Welrolor_BakeSurfacePlus : Command
    {
        public override string EnglishName => "Welrolor_BakeSurfacePlus";
        public static Welrolor_BakeSurfacePlus Instance { get; private set; }
        System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "LoadLibrary", SetLastError = true)]
        static extern System.IntPtr LoadLibrary(System.String lpFileName);

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Terrain[0] is read below as the reference terrain, so with no terrain there is
            // nothing to bake from.
            if (Runtime.ShapeData.Terrain.Count == 0)
                return Result.Cancel;

            
            SelectRiblineMode selectRiblineMode = new SelectRiblineMode();
            // Cancelling the rib-line mode prompt ends the command before any object is added.
            if (selectRiblineMode.Initiate() == GetResult.Cancel)
                return Result.Cancel;

            List<Polyline> unionPolylines = new List<Polyline>();

            Terrain refTerrain = Runtime.ShapeData.Terrain[0] as Terrain;

            List<Guid> Surfaces = new List<Guid>();
            List<Brep> breps = new List<Brep>();

            TerrainLayer terrainLayer = Runtime.ShapeData.GetActiveLayer(out int activeTab);

            // The layer's cutting polylines are used only by the original-topography branch below.
            unionPolylines.AddRange(terrainLayer.CuttingPolylines);

            if (Runtime.Presets.BakeWithOriginalTopography.Active)
            {

                
                // Overlapping cutting polylines are merged with the NonZero fill rule before they
                // cut the patch from the topography mesh.
                List<Polyline> ExtendCorrectedPolylines = ClipperHelpers.Union(unionPolylines, true, ClipperHelpers.FillRule.NonZero);

                // The first naked-edge boundary of the reference terrain is used as the outer edge
                // of the patch.
                var aplicationPatch = Geometry.CreatePatchFromMesh(refTerrain.NakedEdgesBoundary[0], refTerrain.GetTopographyMesh(), ExtendCorrectedPolylines);
                foreach (var tPatch in aplicationPatch)
                {
                    // Null or invalid patches are skipped rather than added.
                    if (tPatch != null && tPatch.IsValid)
                    {
                        Guid objectId = ActiveDoc.Objects.AddBrep(tPatch);
                        Surfaces.Add(objectId);
                    }
                }


            }


            

            foreach (FeatureBase featB in terrainLayer.FeatureCollection.OfType<FeatureBase>())
            {

                Brep patch = Geometry.CreatePatchSurfaceFromBoundary(featB.Boundary);
                // Patches are only collected here; null or invalid ones are filtered out when they
                // are added below.
                breps.Add(patch);

                if (Runtime.Presets.BakeWithCurves.Active)
                {
                    Guid objectIdPol = ActiveDoc.Objects.AddPolyline(featB.Boundary.BoundaryPolyline);
                    Surfaces.Add(objectIdPol);
                }
            }

            // Holds only the feature patch ids, apart from Surfaces, which also gathers curves and
            // topography patches.
            List<Guid> surGroup = new List<Guid>();

            foreach (Brep tPatch in breps)
            {
                if (tPatch != null && tPatch.IsValid)
                {
                    Guid objectId = ActiveDoc.Objects.AddBrep(tPatch);
                    surGroup.Add(objectId);
                    Surfaces.Add(objectId);
                }
            }

            foreach (Polyline pol in terrainLayer.UnionPolylines)
            {
                Guid objectIdPol = ActiveDoc.Objects.AddPolyline(pol);
                Surfaces.Add(objectIdPol);
            }

            // No group is created when no feature patch was valid.
            if (surGroup.Count > 0)
            {

                int groupIndex = ActiveDoc.Groups.Add("Boundary Surfaces");


                foreach (Guid gu in surGroup)
                {
                    ActiveDoc.Groups.AddToGroup(groupIndex, gu);
                }

            }

            // Every id collected above, surfaces and curves alike, is selected, so the whole bake
            // ends up selected.
            doc.Objects.Select(Surfaces);
            doc.Views.Redraw();

            return Result.Success;
        }
    }
}
