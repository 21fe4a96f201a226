// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Render.RenderMaterialTable (RhinoDoc.RenderMaterials).
// Adding a render material also adds a document material linked to it by instance id, as Rhino
// does.
using System.Collections;
using System.Collections.Generic;

namespace Rhino.Render
{
    public class RenderMaterialTable : IEnumerable<RenderMaterial>
    {
        readonly RhinoDoc _doc;
        readonly List<RenderMaterial> _materials = new List<RenderMaterial>();

        internal RenderMaterialTable(RhinoDoc doc)
        {
            _doc = doc;
        }

        public bool Add(RenderMaterial material)
        {
            if (material == null || _materials.Contains(material)) return false;
            _materials.Add(material);
            if (_doc != null)
            {
                var linked = material.ToMaterial(RenderTexture.TextureGeneration.Disallow);
                linked.RenderMaterialInstanceId = material.Id;
                _doc.Materials.Add(linked);
            }
            return true;
        }

        public bool Remove(RenderMaterial material)
        {
            return _materials.Remove(material);
        }

        public IEnumerator<RenderMaterial> GetEnumerator()
        {
            return ((IEnumerable<RenderMaterial>)_materials.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
