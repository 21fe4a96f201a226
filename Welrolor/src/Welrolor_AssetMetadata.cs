/*
 * Keeps a small JSON flag file in each asset's folder that marks the asset as a template or a
 * plain asset, and copies a sizable asset's JSON file to a place the user picks. Sizable assets
 * always count as templates, whatever the flag says. The flag is read by a text search rather than
 * by a JSON parser.
 */
using System;
using System.IO;
using System.Linq;
using Welrolor.AssetLibrary;

namespace Welrolor
{
    /// <summary>
    /// Per-asset origin flag (welrolor_asset_origin.json) + sizable exports.
    /// </summary>
    public static class Welrolor_AssetMetadata
    {
        private const string InternalFlagFileName = "welrolor_asset_origin.json";

        /// <summary>
        /// The result is true for any sizable asset. Otherwise it is true only when the flag file
        /// exists and contains an isTemplate value of true. A null asset, a missing folder or a
        /// missing file gives false.
        /// </summary>
        public static bool IsTemplateAsset(Asset asset)
        {
            if (asset == null)
            {
                return false;
            }
            if (Welrolor_AssetInsertBridge.IsSizable(asset))
            {
                return true;
            }

            string path = InternalFlagPath(asset);
            if (path == null || !File.Exists(path))
            {
                return false;
            }

            try
            {
                // All whitespace is removed first, so both "isTemplate": true and
                // "isTemplate":true match. The match ignores case, and any read error counts as
                // not a template.
                string json = File.ReadAllText(path).Replace(" ", "").Replace("\t", "").Replace("\r", "").Replace("\n", "");
                return json.IndexOf("\"isTemplate\":true", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Nothing happens when the asset has no folder. The folder is created if it is missing,
        /// and write errors are swallowed, so callers get no sign of failure.
        /// </summary>
        public static void WriteAssetOriginFlag(Asset asset, bool isTemplate)
        {
            string path = InternalFlagPath(asset);
            if (path == null)
            {
                return;
            }

            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Both isTemplate and kind are written, but IsTemplateAsset reads only isTemplate.
                string json = "{\n  \"isTemplate\": " + (isTemplate ? "true" : "false") + ",\n  \"kind\": \"" + (isTemplate ? "template" : "asset") + "\"\n}";
                File.WriteAllText(path, json);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The path is resolved the same way as at insertion, from the first variant's GeometryFile
        /// inside the asset folder. The file is then copied byte for byte and overwrites any
        /// existing target.
        /// </summary>
        public static bool ExportSizableJson(Asset asset)
        {
            var variant = asset?.Variants?.FirstOrDefault();
            var gfile = variant?.GeometryFile;
            var jsonPath = gfile != null && asset?.FolderPath != null
                ? Path.Combine(asset.FolderPath, gfile)
                : null;
            if (jsonPath == null || !File.Exists(jsonPath))
            {
                Rhino.RhinoApp.WriteLine("Sizable JSON file missing.");
                return false;
            }

            var dialog = new Eto.Forms.SaveFileDialog
            {
                Title = "Export Sizable JSON",
                FileName = SafeFileName(asset.Name ?? "sizable") + ".json",
            };
            dialog.Filters.Add(new Eto.Forms.FileFilter("JSON", ".json"));
            // The dialog has no owner window. Any result other than Ok counts as a cancel and
            // returns false with no message.
            if (dialog.ShowDialog(null) != Eto.Forms.DialogResult.Ok)
            {
                return false;
            }

            try
            {
                File.Copy(jsonPath, dialog.FileName, overwrite: true);
                Rhino.RhinoApp.WriteLine("Exported sizable JSON: " + dialog.FileName);
                return true;
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("Export sizable JSON failed: " + ex.Message);
                return false;
            }
        }

        private static string InternalFlagPath(Asset asset)
        {
            if (!string.IsNullOrEmpty(asset?.FolderPath))
            {
                return Path.Combine(asset.FolderPath, InternalFlagFileName);
            }
            return null;
        }

        /// <summary>
        /// Each character that is invalid in a file name becomes an underscore, so "a/b" becomes
        /// "a_b". A result that is empty or only whitespace falls back to "sizable".
        /// </summary>
        private static string SafeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return string.IsNullOrWhiteSpace(name) ? "sizable" : name;
        }
    }
}
