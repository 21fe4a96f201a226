/*
 * Turns a picked brep or mesh object into a terrain object that replaces it in the document.
 * RunCommand picks one object, makes a Terrain named from ShapeStrings.Terrain and with the
 * document's rebase offset, and hands both to ConvertToCustomTerrain. That method meshes the
 * geometry, rebuilds it with Delaunay, sets up the terrain's boundaries and wraps the result in a
 * CustomTerrainObject. The document object is then replaced under the same id, and the terrain's
 * property panel is shown.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;

namespace Welrolor.Commands
{
    /// <summary>
    /// Command for the Terrain feature
    /// </summary>
    public class Welrolor_AddTerrain : Command
    {
        public override string EnglishName => "Welrolor_AddTerrain";

        private Plane _cplane;
        private System.Drawing.Rectangle _screenRec;

        /// <summary>
        /// Only brep and mesh objects are accepted; any other type returns false with customTerrain
        /// null.
        /// </summary>
        public static bool ConvertToCustomTerrain(RhinoObject rhinoObject, ref Terrain terrain, out CustomTerrainObject customTerrain)
        {
            customTerrain = null;
            Mesh combinedMesh = new Mesh();

            switch (rhinoObject)
            {
                case BrepObject brepObject:
                {
                    Mesh m = Geometry.BrepToMesh(brepObject.BrepGeometry);
                    combinedMesh.Append(m);
                    break;
                }
                case MeshObject meshObject:
                {
                    // Every mesh of the object is appended into one combined mesh before the
                    // rebuild.
                    Mesh[] renderMeshes = meshObject.GetMeshes(MeshType.Any);
                    foreach (Mesh renderMesh in renderMeshes)
                    {
                        combinedMesh.Append(renderMesh);
                    }
                    break;
                }
                default:
                    return false;
            }

            // When the Delaunay rebuild fails, nothing is set up on the terrain and false is
            // returned.
            if (!Geometry.TryRebuildMeshWithDelaunay(combinedMesh, out Mesh rebuilt))
            {
                return false;
            }
            Rhino.RhinoApp.WriteLine($"Welrolor: terrain accepted with {rebuilt.Faces.Count:N0} faces.");

            // Boundaries and events are set up from the rebuilt mesh before the
            // CustomTerrainObject is made from it.
            terrain.CreateNakedBoundaries(rebuilt);
            terrain.InitiateEventsAndBoundaries();

            customTerrain = new CustomTerrainObject(rebuilt, terrain);
            terrain.TerrainId = rhinoObject.Id;
            // A copy of the source geometry is kept on the terrain object.
            customTerrain.OriginalGeometry = rhinoObject.Geometry?.Duplicate();

            return true;
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            _screenRec = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ScreenRectangle;
            _cplane = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.ConstructionPlane();

            Result selectObject =
                RhinoGet.GetOneObject("Select object", false, ObjectType.AnyObject, out ObjRef objRef);
            // Cancel, Enter with nothing, or a missing reference all end the command as Cancel.
            if (selectObject is Result.Cancel or Result.Nothing || objRef == null)
            {
                return Result.Cancel;
            }

            Guid terrainId = objRef.ObjectId;
            RhinoObject selectedObject = doc.Objects.FindId(terrainId);
            if (selectedObject == null)
            {
                return Result.Failure;
            }

            Terrain terrain = new Terrain
            {
                Name = new UI.StringBinding
                {
                    Text = ShapeStrings.Terrain + " "
                },
                WorldOffset = Geometry.ReadRebaseOffset(doc)
            };

            if (!ConvertToCustomTerrain(selectedObject, ref terrain, out CustomTerrainObject customTerrain))
            {
                return Result.Failure;
            }

            // Replace keeps the object's id, which is why TerrainId is the picked object's id.
            ObjRef replacedObjref = new ObjRef(doc, terrainId);
            bool result = doc.Objects.Replace(replacedObjref, customTerrain);

            terrain.TerrainId = terrainId;
            doc.Views.Redraw();

            Runtime.Busy = true;
            doc.Objects.UnselectAll();
            Runtime.Busy = false;

            Interface.CreateOrUpdatePropertyPanel(terrain);

            return Result.Success;
        }
    }
}
