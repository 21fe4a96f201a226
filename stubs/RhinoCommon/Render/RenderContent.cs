// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Render.RenderContent, RenderMaterial and
// RenderTexture - plain holders of what is set. Their XML is the stand-in's own: one element
// whose attributes hold the name, type and instance id, with the notes and any other content
// kept as they came.
using System;
using System.Globalization;
using System.Xml.Linq;

namespace Rhino.Render
{
    public abstract class RenderContent
    {
        internal static readonly Guid BasicMaterialTypeId = new Guid("6c2bd9c1-2f1a-4d8e-9b53-2a0c5f1e7d11");

        XElement _element = new XElement("material");

        internal RenderContent()
        {
            Id = Guid.NewGuid();
            TypeId = BasicMaterialTypeId;
            TypeName = "Basic Material";
        }

        public Guid Id { get; internal set; }
        public string Name { get; set; }
        public string Notes { get; set; }
        public bool Hidden { get; set; }
        public Guid TypeId { get; internal set; }
        public string TypeName { get; internal set; }

        public string Xml
        {
            get
            {
                var e = new XElement(_element);
                e.SetAttributeValue("name", Name ?? "");
                e.SetAttributeValue("type-name", TypeName ?? "");
                e.SetAttributeValue("type-id", TypeId.ToString("B").ToUpperInvariant());
                e.SetAttributeValue("instance-id", Id.ToString("D").ToUpperInvariant());
                e.SetAttributeValue("hidden", Hidden ? "true" : "false");
                e.SetElementValue("notes", Notes);
                return e.ToString(SaveOptions.DisableFormatting);
            }
        }

        /// <summary>Reads the stand-in's XML (throws when it is not XML). Every content read is a material.</summary>
        public static RenderContent FromXml(string xml, RhinoDoc doc)
        {
            var e = XElement.Parse(xml);
            var content = new RenderMaterial();
            content._element = e;
            content.Name = (string)e.Attribute("name");
            content.TypeName = (string)e.Attribute("type-name") ?? content.TypeName;
            if (Guid.TryParse((string)e.Attribute("type-id") ?? "", out var typeId)) content.TypeId = typeId;
            if (Guid.TryParse((string)e.Attribute("instance-id") ?? "", out var id)) content.Id = id;
            content.Hidden = string.Equals((string)e.Attribute("hidden"), "true", StringComparison.OrdinalIgnoreCase);
            content.Notes = (string)e.Element("notes");
            return content;
        }

        internal string GetParameter(string name)
        {
            return (string)_element.Attribute(name);
        }

        internal void SetParameter(string name, string value)
        {
            _element.SetAttributeValue(name, value);
        }
    }

    public class RenderMaterial : RenderContent
    {
        internal RenderMaterial()
        {
        }

        /// <summary>A basic material with the document material's name and colours.</summary>
        public static RenderMaterial CreateBasicMaterial(Rhino.DocObjects.Material material, RhinoDoc doc)
        {
            if (material == null) return null;
            var content = new RenderMaterial { Name = material.Name };
            content.SetParameter("diffuse", material.DiffuseColor.ToArgb().ToString("X8", CultureInfo.InvariantCulture));
            return content;
        }

        /// <summary>A document material with this material's name and diffuse colour.</summary>
        public Rhino.DocObjects.Material ToMaterial(RenderTexture.TextureGeneration textureGeneration)
        {
            var material = new Rhino.DocObjects.Material { Name = Name };
            var diffuse = GetParameter("diffuse");
            if (diffuse != null && int.TryParse(diffuse, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
                material.DiffuseColor = System.Drawing.Color.FromArgb(argb);
            return material;
        }
    }

    public class RenderTexture : RenderContent
    {
        internal RenderTexture()
        {
        }

        public enum TextureGeneration
        {
            Allow = 0,
            Disallow = 1,
            Skip = 2,
        }
    }
}
