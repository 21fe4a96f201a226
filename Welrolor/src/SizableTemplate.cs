using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Welrolor;
using Rhino;

namespace Welrolor
{
    /// <summary>
    /// A stored Sizable template: an id, a searchable name, a category
    /// path, a thumbnail and the serialized preset itself.
    /// </summary>
    public class SizableTemplate
    {
        /// <summary>
        /// A fresh id per instance, 32 hex digits with no hyphens from the "N" format. A
        /// deserialized template overwrites it with its stored value.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Sizable";

        /// <summary>Folder path of the template. "Uncategorised" when unset.</summary>
        public string Category { get; set; } = "Uncategorised";

        /// <summary>
        /// Starts empty rather than null, so callers can enumerate it without a null check.
        /// </summary>
        public List<string> Tags { get; set; } = new List<string>();

        /// <summary>
        /// The thumbnail PNG on disk, relative to <see cref="FolderPath"/>.
        /// </summary>
        public string ThumbnailFile { get; set; }

        /// <summary>
        /// The thumbnail inline as base64.
        /// </summary>
        public string ThumbnailData { get; set; }

        /// <summary>
        /// Not written to JSON, so it must be set after loading before ThumbnailPath can return a
        /// path.
        /// </summary>
        [JsonIgnore]
        public string FolderPath { get; set; }

        /// <summary>The full serialized SizablePreset.</summary>
        public string PresetJson { get; set; } = "";

        public string ThumbnailPath()
        {
            // Returns null unless both the file name and the folder are known. A relative file is
            // never returned on its own.
            return string.IsNullOrEmpty(ThumbnailFile) || string.IsNullOrEmpty(FolderPath)
                ? null
                : System.IO.Path.Combine(FolderPath, ThumbnailFile);
        }
    }

    /// <summary>One node of the category tree built from stored
    /// templates, with the number of templates in this node.</summary>
    public class SizableTemplateCategory
    {
        public string Name { get; set; }
        /// <summary>
        /// Starts as an empty list, so a leaf node has no children instead of null.
        /// </summary>
        public List<SizableTemplateCategory> Children { get; set; }
            = new List<SizableTemplateCategory>();
        public int Count { get; set; }

        /// <summary>
        /// Needed by Newtonsoft.Json to create nodes during deserialization.
        /// </summary>
        public SizableTemplateCategory()
        {
        }

        public SizableTemplateCategory(string name, int count)
        {
            Name = name;
            Count = count;
        }
    }
}
