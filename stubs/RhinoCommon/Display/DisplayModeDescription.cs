// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Display.DisplayModeDescription. The stand-in
// knows Rhino's usual modes by name; each holds its attributes.
using System;
using System.Collections.Generic;

namespace Rhino.Display
{
    public class DisplayModeDescription
    {
        static readonly List<DisplayModeDescription> _modes = new List<DisplayModeDescription>();

        internal static readonly DisplayModeDescription Wireframe = Add("Wireframe", new Guid("1d1c9f1a-0c0b-4e6e-9a6b-5b2e0a0e7f01"));

        /// <summary>
        /// Only these seven modes exist here, while Rhino's list also holds user-defined modes.
        /// </summary>
        static DisplayModeDescription()
        {
            Add("Shaded", new Guid("1d1c9f1a-0c0b-4e6e-9a6b-5b2e0a0e7f02"));
            Add("Rendered", new Guid("1d1c9f1a-0c0b-4e6e-9a6b-5b2e0a0e7f03"));
            Add("Ghosted", new Guid("1d1c9f1a-0c0b-4e6e-9a6b-5b2e0a0e7f04"));
            Add("Arctic", new Guid("1d1c9f1a-0c0b-4e6e-9a6b-5b2e0a0e7f05"));
            Add("Technical", new Guid("1d1c9f1a-0c0b-4e6e-9a6b-5b2e0a0e7f06"));
            Add("Ambient Occlusion", AmbientOcclusionId);
        }

        static DisplayModeDescription Add(string name, Guid id)
        {
            var mode = new DisplayModeDescription(name, id);
            lock (_modes) _modes.Add(mode);
            return mode;
        }

        DisplayModeDescription(string name, Guid id)
        {
            Name = name;
            DisplayAttributes = new DisplayPipelineAttributes(id);
        }

        internal string Name { get; }

        public static Guid AmbientOcclusionId { get; } = new Guid("1d1c9f1a-0c0b-4e6e-9a6b-5b2e0a0e7f07");

        public DisplayPipelineAttributes DisplayAttributes { get; }

        public static DisplayModeDescription FindByName(string englishName)
        {
            lock (_modes)
                return _modes.Find(m => string.Equals(m.Name, englishName, StringComparison.OrdinalIgnoreCase));
        }

        public static DisplayModeDescription GetDisplayMode(Guid id)
        {
            lock (_modes)
                return _modes.Find(m => m.DisplayAttributes.Id == id);
        }

        /// <summary>The mode is changed in place: there is nothing more to store.</summary>
        public static bool UpdateDisplayMode(DisplayModeDescription displayMode)
        {
            // Only a null argument gives false here, while Rhino saves the mode's changed
            // settings.
            return displayMode != null;
        }
    }
}
