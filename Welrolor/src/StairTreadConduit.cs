using System.Collections.Generic;
using Rhino.Display;
using Rhino.Geometry;

namespace Welrolor
{
    /// <summary>
    /// Draws every stair's treads, shaded in each stair's own colour.
    /// </summary>
    public sealed class StairTreadConduit : DisplayConduit
    {
        /// <summary>One stair's treads and their colour.</summary>
        public sealed class Entry
        {
            public readonly Mesh Mesh;
            public readonly System.Drawing.Color Color;

            public Entry(Mesh mesh, System.Drawing.Color color)
            {
                Mesh = mesh;
                Color = color;
            }
        }

        private List<Entry> _entries = new List<Entry>();
        private readonly Dictionary<System.Drawing.Color, DisplayMaterial> _materials = new Dictionary<System.Drawing.Color, DisplayMaterial>();

        /// <summary>
        /// Replaces what is drawn. The list is copied, so the caller may go on using its own.
        /// </summary>
        public void SetEntries(List<Entry> entries)
        {
            _entries = entries == null ? new List<Entry>() : new List<Entry>(entries);
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            base.CalculateBoundingBox(e);
            // The field is copied to a local because SetEntries can replace it between checks.
            List<Entry> entries = _entries;
            foreach (Entry entry in entries)
            {
                BoundingBox box = entry.Mesh.GetBoundingBox(false);
                if (box.IsValid)
                    e.IncludeBoundingBox(box);
            }
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            base.PostDrawObjects(e);
            List<Entry> entries = _entries;
            foreach (Entry entry in entries)
            {
                if (entry.Mesh == null || entry.Mesh.Faces.Count == 0)
                    continue;
                e.Display.DrawMeshShaded(entry.Mesh, Material(entry.Color));
            }
        }

        // One material per colour, made on first use.
        private DisplayMaterial Material(System.Drawing.Color color)
        {
            if (!_materials.TryGetValue(color, out DisplayMaterial material))
            {
                material = new DisplayMaterial(color);
                _materials[color] = material;
            }
            return material;
        }
    }
}
