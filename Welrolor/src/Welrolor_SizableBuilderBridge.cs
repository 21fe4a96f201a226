/*
 * Holds static state shared between callers and the Welrolor_SizableBuilder command, and loads
 * sizable presets from asset files. OpenForFeature fills the pending fields and starts the command
 * by script. LoadPreset turns an asset's first variant file into a SizablePreset, or returns null.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Welrolor;

public static class Welrolor_SizableBuilderBridge
{
    public static AssetLibrary.Asset PendingEditAsset;
    public static FeatureBase PendingFeature;
    public static Curve PendingGuideCurve;
    public static List<Curve> PendingArrayCurves;
    public static List<Guid> PendingArrayCurveIds;

    public static bool PendingTemplateSave;
    public static string LastSavedTemplateId;

    public static bool SuppressLibraryReturn;

    public static bool PendingArrayEdit;
    public static SizablePreset EditedPreset;

    public static void OpenForFeature(FeatureBase FB)
    {
        PendingFeature = FB;
        // DuplicateCurve stores a copy, so later changes to the feature's curve do not reach the
        // pending guide. A null anywhere along the chain gives null.
        PendingGuideCurve = FB?.CustomCurve?.CurveGeometry?.DuplicateCurve();
        PendingEditAsset = null; // New Block: fresh session, not an edit
        RhinoApp.RunScript("Welrolor_SizableBuilder", false);
    }

    public static SizablePreset LoadPreset(AssetLibrary.Asset asset)
    {
        var variant = asset?.Variants?.FirstOrDefault()?.GeometryFile;
        // Only the first variant's GeometryFile is used, joined to the asset folder. A missing
        // variant or folder gives no path.
        var path = variant != null && asset.FolderPath != null ? Path.Combine(asset.FolderPath, variant) : null;
        if (path == null || !File.Exists(path))
        {
            RhinoApp.WriteLine("Sizable asset file missing.");
            return null;
        }
        try
        {
            // Rejected $type names and malformed JSON both land in the catch, where they are
            // reported rather than thrown.
            return SizableSerialization.Deserialize(File.ReadAllText(path));
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("Sizable asset load failed: " + ex.Message);
            return null;
        }
    }
}
