using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Welrolor.AssetLibrary
{
    //One concrete instance of an asset, the smallest thing that can be stamped into the scene
    public class AssetVariant
    {
        //Name of the block definition this variant was saved from
        public string BlockDefinitionName { get; set; }

        //Path to this variant's thumbnail, resolved against the asset folder
        public string ThumbnailFile { get; set; }

        //Path to this variant's .3dm, resolved against the asset folder
        public string GeometryFile { get; set; }
    }

    //The unit everything else in the library is built out of
    public class Asset
    {
        /// <summary>
        /// A new compact 32-digit id is made for each instance; a value loaded from JSON replaces
        /// it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Untitled";

        //A path is allowed here to support a hierarchy later without migrating the schema
        public string Category { get; set; } = "Uncategorised";
        public List<string> Tags { get; set; } = new List<string>();
        public DateTime? CreatedUtc { get; set; }

        public List<AssetVariant> Variants { get; set; } = new List<AssetVariant>();

        /// <summary>
        /// Runtime-only, never written to the file; the loader has to set these again after
        /// reading.
        /// </summary>
        [JsonIgnore]
        public AssetSource Source { get; set; }

        [JsonIgnore]
        public string FolderPath { get; set; }

        [JsonIgnore]
        public int VariantCount => Variants?.Count ?? 0;

        //One variant's thumbnail path, or null when the index is out of range or no thumbnail was found
        public string ThumbnailPath(int variantIndex)
        {
            if (Variants == null || variantIndex < 0 || variantIndex >= Variants.Count)
                return null;

            var file = Variants[variantIndex].ThumbnailFile;
            // The file name is joined to the asset's folder, so an unset FolderPath gives null
            // even when a thumbnail name is stored.
            return !string.IsNullOrEmpty(file) && FolderPath != null ? Path.Combine(FolderPath, file) : null;
        }
    }

    //One node of the category tree
    public class AssetCategory
    {
        public string Name { get; set; }
        public int Count { get; set; }
        public List<AssetCategory> Children { get; set; } = new List<AssetCategory>();

        public AssetCategory(string name, int count)
        {
            Name = name;
            Count = count;
        }
    }
}
