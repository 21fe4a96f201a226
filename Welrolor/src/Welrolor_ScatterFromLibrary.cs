/*
 * Runs an interactive scatter command: it builds one terrain mesh, gathers the objects to scatter,
 * and hands the terrain to a ScatterMouseCallBack while a string prompt keeps the command open.
 * The terrain is a copy of the first stored terrain shape if one exists; otherwise it is built
 * from meshes and surfaces the user picks. The objects are temporary block instances in library
 * mode, or a selection from the model otherwise. During the prompt a keyboard hook passes modifier
 * keys to the settings handlers. The finally block undoes the setup, and afterwards the objects
 * recorded per brush point are selected.
 */
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using static Welrolor.Runtime;

namespace Welrolor;

public class Welrolor_ScatterFromLibrary : Command
{
    /// <summary>
    /// Kept in a static field so the finally block can clean it up; it stays null until a run
    /// reaches the scatter step.
    /// </summary>
    private static ScatterMouseCallBack callback;

    public static Welrolor_ScatterFromLibrary Instance { get; private set; }

    public override string EnglishName => "Welrolor_ScatterFromLibrary";

    public Welrolor_ScatterFromLibrary() => Instance = this;

    /// <summary>
    /// Receives raw key codes from the Rhino keyboard hook; codes other than the four cases are
    /// ignored.
    /// </summary>
    public void HandleModifierKeys(int key)
    {
        switch (key)
        {
            case 16: // Shift
                UI.Settings.Instance.Events.HandleShiftKey();
                break;
            case 17: // Ctrl
                UI.Settings.Instance.Events.HandleCtrlKey();
                break;
            case 18: // Alt
                // Alt is handled only when HandleAlt is set; the top bar is focused again unless
                // it already has focus and Alt has been released.
                if (!UI.Settings.Instance.Events.HandleAlt) { break; }
                ((Eto.Forms.Control)Interface.TopBar).Focus();
                UI.Settings.Instance.Events.HandleAltKey();
                if (!(((Eto.Forms.Control)Interface.TopBar).HasFocus && UI.Events.IsAltKeyUp))
                {
                    ((Eto.Forms.Control)Interface.TopBar).Focus();
                }
                break;
            case 9: // Tab
                UI.Settings.Instance.Events.HandleTabKey();
                break;
        }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The previous value is saved so the finally block can restore it, even after an early
        // return.
        bool altWasEnabled = Runtime.Presets.IsAltWidgetEnabled.Active;
        Runtime.Presets.IsAltWidgetEnabled.Active = true;

        try
        {
            // Removing this handler later with a new delegate still works, because delegates
            // compare equal by method and target.
            RhinoApp.KeyboardEvent += new RhinoApp.KeyboardHookEvent(HandleModifierKeys);
            RhinoCommonHelpers.CheckUnit();

            // --- Step 1: Select terrain meshes ---
            Mesh terrainMesh;
            if (Runtime.ShapeData.Terrain.Any())
            {
                // Only the first stored terrain is used, even when several exist.
                terrainMesh = (Runtime.ShapeData.Terrain[0] as Terrain).WorkingMesh.DuplicateMesh();
            }
            else
            {
                var getMesh = new GetObject();
                getMesh.SetCommandPrompt("Select meshes or surfaces to scatter on");
                getMesh.GeometryFilter = ObjectType.PolysrfFilter | ObjectType.Surface | ObjectType.Mesh;
                getMesh.EnablePreSelect(true, false);
                // At least one object is required, and there is no upper limit.
                getMesh.GetMultiple(1, 0);
                if (getMesh.CommandResult() != Result.Success) { return getMesh.CommandResult(); }

                // Check for block instances before processing
                for (int i = 0; i < getMesh.ObjectCount; i++)
                {
                    // A single block instance rejects the whole selection before any meshing is
                    // done.
                    if (getMesh.Object(i).Object() is InstanceObject)
                    {
                        RhinoApp.WriteLine("Block instances are not supported. Please explode or select geometry directly.");
                        return Result.Failure;
                    }
                }

                Mesh combinedTerrain = new Mesh();
                for (int i = 0; i < getMesh.ObjectCount; i++)
                {
                    // Mesh objects are duplicated; other picks are read as Breps and meshed. A
                    // null result is skipped, not treated as an error.
                    if (getMesh.Object(i).Object().ObjectType == ObjectType.Mesh)
                    {
                        Mesh mesh = getMesh.Object(i).Mesh()?.DuplicateMesh();
                        if (mesh != null) { combinedTerrain.Append(mesh); }
                    }
                    else
                    {
                        Brep brep = getMesh.Object(i).Brep();
                        if (brep != null)
                        {
                            Mesh mesh = Geometry.BrepToMesh(brep);
                            if (mesh != null) { combinedTerrain.Append(mesh); }
                        }
                    }
                }

                // This returns Failure with no message when no picked object produced any
                // vertices.
                if (combinedTerrain.Vertices.Count == 0) { return Result.Failure; }

                // Normals are computed once on the merged mesh, after every piece has been
                // appended.
                combinedTerrain.Normals.ComputeNormals();
                combinedTerrain.FaceNormals.ComputeFaceNormals();
                terrainMesh = combinedTerrain;
            }

            // --- Step 2: Get objects to scatter ---
            // If a library was selected, use it. Otherwise prompt for objects in model.
            ObjRef[] objectsToScatter;

            if (Welrolor_ScatterBridge.IsLibraryModeActive)
            {
                // Library mode: get instances directly from bridge
                objectsToScatter = Welrolor_ScatterBridge.InsertTempInstances(doc);
                // A null result and an empty array are both treated as having no usable
                // definitions.
                if (objectsToScatter == null || objectsToScatter.Length == 0)
                {
                    RhinoApp.WriteLine("No usable block definitions for scatter.");
                    return Result.Failure;
                }
            }
            else
            {
                // Classic mode: prompt user to select objects from model
                var getObjects = new GetObject();
                getObjects.SetCommandPrompt("Select objects to scatter");
                getObjects.GetMultiple(1, 0);
                if (getObjects.CommandResult() != Result.Success) { return getObjects.CommandResult(); }
                objectsToScatter = getObjects.Objects();
            }

            // --- Step 3: Scatter ---
            Scattering.Reset();
            // Reset runs first, so the objects from an earlier run are cleared before the new set
            // is assigned.
            Scattering.ObjectsToBeScattered = objectsToScatter;

            doc.Objects.UnselectAll();

            callback = new ScatterMouseCallBack(terrainMesh);
            callback.Enabled = true;

            Runtime.CursorShown = false;
            Interface.ShowScatteringPanel();

            var getString = new GetString();
            getString.SetCommandPrompt("Scattering... Alt=Brush, Ctrl=Remove, Enter=Finish");
            getString.AcceptNothing(true);
            // Get blocks while the callback handles the mouse. Its result is not checked, so
            // however the prompt ends, control reaches the selection step.
            getString.Get();
        }
        finally
        {
            // Cleanup temp instances if any
            Welrolor_ScatterBridge.CleanupTempInstances(doc);
            // Temporary instances are removed and pending definitions cleared on every exit path,
            // including failures.
            Welrolor_ScatterBridge.PendingDefinitions = null;

            RhinoApp.KeyboardEvent -= new RhinoApp.KeyboardHookEvent(HandleModifierKeys);
            ((Eto.Forms.Window)Interface.MainPanel)?.Close();
            Interface.MainPanel = null;
            callback?.Cleanup();
            Runtime.CursorShown = true;

            Runtime.Presets.IsAltWidgetEnabled.Active = altWasEnabled;
        }

        // This runs after the callback is cleaned up. It selects each object stored per brush
        // point and skips any ref whose object is gone.
        foreach (ObjRef objRef in Scattering.ObjRefByBrushPoints.Values)
        {
            objRef.Object()?.Select(true);
        }

        doc.Views.Redraw();
        return Result.Success;
    }
}
