// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Render.Utilities.
using System.IO;

namespace Rhino.Render
{
    public static class Utilities
    {
        /// <summary>The full path of an existing file, or null: there are no render search paths here.</summary>
        public static string FindFile(RhinoDoc doc, string fullPathToFile, bool unmapNetworkDrive)
        {
            if (string.IsNullOrEmpty(fullPathToFile)) return null;
            return File.Exists(fullPathToFile) ? Path.GetFullPath(fullPathToFile) : null;
        }
    }
}
