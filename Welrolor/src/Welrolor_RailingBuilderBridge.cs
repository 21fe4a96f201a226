using System;
using System.IO;
using System.Linq;
using Welrolor.AssetLibrary;

namespace Welrolor
{
    public static class Welrolor_RailingBuilderBridge
    {

        // Asset waiting to be opened in the Railing Builder for editing.
        public static Asset PendingEditAsset;

        // Parse the asset's railing JSON file (its first variant's geometry file) into a
        // RailingPreset. Returns null if the file is missing or cannot be read.
        public static RailingPreset LoadPreset(Asset asset)
        {
            // Only the first variant's geometry file holds the preset; other variants are ignored.
            var variant = asset?.Variants?.FirstOrDefault();
            string filePath = (variant?.GeometryFile != null && asset?.FolderPath != null)
                              ? Path.Combine(asset.FolderPath, variant.GeometryFile)
                              : null;
            // Missing folder, missing variant and missing file are all reported the same way.
            if (filePath == null || !File.Exists(filePath))
            {
                Rhino.RhinoApp.WriteLine("Railing asset file missing.");
                return null;
            }

            try
            {
                string json = File.ReadAllText(filePath);
                // A parse error or a rejected $type is caught below and logged instead of reaching
                // the caller.
                return RailingSerialization.Deserialize(json);
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"Railing asset load failed: {ex.Message}");
                return null;
            }
        }
    }
}
