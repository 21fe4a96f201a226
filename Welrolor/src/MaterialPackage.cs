using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.PlugIns;
using Rhino.Render;

namespace Welrolor
{
  // =====================================================================
  //  Render materials as asset library entries
  //
  //  A library entry can hold a Rhino render material, written out as a
  //  Terramat package: a zip with the shader XML (RenderContent.Xml),
  //  every texture the shader references, and a manifest recording
  //  which plug-in the material belongs to.
  //
  //  Texture paths in the XML are absolute on the machine the material
  //  was saved on, so they are rewritten to an %WELROLOR_MATERIAL_DIR%
  //  token and packed under textures/, and put back to a per-asset
  //  cache folder at import.
  //
  //  When the XML can't be read back as its own type (for example an
  //  Enscape material on a machine without Enscape), the owning plug-in
  //  is loaded and the XML tried again; failing that, a plain Rhino
  //  material produced by ToMaterial() at export time is used instead.
  // =====================================================================
  public static class MaterialPackage
  {
    const string MaterialEntry = "material.xml";
    const string FallbackEntry = "fallback.xml";
    const string ManifestEntry = "manifest.json";
    const string TextureFolder = "textures";
    const string DirToken      = "%WELROLOR_MATERIAL_DIR%";
    const string AssetMarker   = "welrolor-asset:";

    // Every extension a render content can reference.
    const string FileExtensions =
      "png|jpe?g|bmp|tiff?|tga|exr|hdri?|dds|gif|webp|psd|ies|" +
      "mp4|mpe?g|m2v|3gp|avi|mov|mkv|wmv";

    /// <summary>
    /// The match begins at a drive letter or a UNC "\\" not preceded by a letter or digit. It stops
    /// before an escaped quote, and the trailing lookahead rejects an extension that is only the
    /// start of a longer name, such as ".png2".
    /// </summary>
    static readonly Regex AbsolutePathRx = new Regex(
      @"(?<![A-Za-z0-9])(?:[A-Za-z]:[\\/]|\\\\)" +
      @"(?:(?!&quot;|&#34;|&#x22;)[^""<>|?*\r\n\t])*?\." +
      "(?:" + FileExtensions + @")" +
      @"(?![A-Za-z0-9_.\-])",
      RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Bare file names written as element content (>name<).
    static readonly Regex BareNameRx = new Regex(
      "(?<=>)[^<>\"\\\\/:|?*\\r\\n\\t]+\\." +
      "(?:" + FileExtensions + @")" + "(?=<)",
      RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Optional braces and the quotes are captured so that the replacement keeps the id's original
    /// framing.
    /// </summary>
    static readonly Regex InstanceIdRx = new Regex(
      @"(\binstance-id="")(\{?)[0-9A-Fa-f\-]{32,36}(\}?)("")",
      RegexOptions.CultureInvariant);
    static readonly Regex MarkerRx = new Regex(@"\s*welrolor-asset:[0-9A-Za-z]+",
      RegexOptions.CultureInvariant);

    // ---------------------------------------------------------------
    public static bool IsMaterialAsset(AssetLibrary.Asset asset)
    {
      // A material asset is recognized only by its first variant's file extension.
      var geom = asset?.Variants?.FirstOrDefault()?.GeometryFile;
      return geom != null && geom.EndsWith(".terramat",
        StringComparison.OrdinalIgnoreCase);
    }

    // An Enscape material is recognized by its render-content type name
    // or by the name of its .NET type.
    public static bool IsEnscape(RenderContent content)
    {
      if (content == null) return false;
      string typeName = null;
      // TypeName can throw for some content; that is treated as having no type name.
      try { typeName = content.TypeName; } catch { }
      if ((typeName ?? "").IndexOf("Enscape",
        StringComparison.OrdinalIgnoreCase) >= 0) return true;
      var type = content.GetType();
      return type.FullName.IndexOf("Enscape",
        StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static string TypeLabel(RenderMaterial material)
    {
      if (IsEnscape(material)) return "Enscape";
      string n = null; try { n = material?.TypeName; } catch { }
      return string.IsNullOrWhiteSpace(n) ? "Material" : n;
    }

    // ---------------------------------------------------------------
    // Packing
    // ---------------------------------------------------------------
    /// <summary>Packages one render material into .terramat. Returns
    /// false when the material can't be read or the package can't be
    /// written.</summary>
    public static bool Export(RhinoDoc doc, RenderMaterial material,
      string packagePath)
    {
      if (doc == null || material == null
        || string.IsNullOrEmpty(packagePath)) return false;

      string xml = null;
      try { xml = material.Xml; }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("[Material] '" + material.Name
          + "' could not be read: " + ex.Message);
      }
      if (string.IsNullOrWhiteSpace(xml)) return false;
      var owner = OwnerPlugIn(material);
      var manifest = new Manifest
      {
        Name       = material.Name,
        TypeName   = material.TypeName,
        TypeId     = material.TypeId,
        IsEnscape  = IsEnscape(material),
        PlugInId   = owner?.Id ?? Guid.Empty,
        PlugInName = owner?.Name,
        CreatedUtc = DateTime.UtcNow
      };

      // The shader's textures are collected first, then the fallback's.
      var texFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      xml = RewriteTexturePaths(doc, xml, texFiles, manifest);

      // The fallback's textures go into the same dictionary, so files shared with the shader are
      // not duplicated in the package.
      string fallback = SimulationXml(doc, material);
      if (fallback != null)
        fallback = RewriteTexturePaths(doc, fallback, texFiles, manifest);

      try
      {
        // A bare file name has no directory part, and then nothing needs to be created.
        string folder = Path.GetDirectoryName(packagePath);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        using (var fs = File.Create(packagePath))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
        {
          WriteText(zip, MaterialEntry, xml);
          if (fallback != null) WriteText(zip, FallbackEntry, fallback);
          foreach (var kv in texFiles)
          {
            var e = zip.CreateEntry(kv.Value,
              System.IO.Compression.CompressionLevel.Fastest);
            // The sharing flags allow reading a texture that another program still has open for
            // writing or deleting.
            using (var src = new FileStream(kv.Key, FileMode.Open,
              FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var dst = e.Open())
              src.CopyTo(dst);
          }
          WriteText(zip, ManifestEntry,
            JsonConvert.SerializeObject(manifest, Formatting.Indented));
        }
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("[Material] packing '" + material.Name
          + "' failed: " + ex.Message);
        // A failed write would leave a partial zip behind, so it is removed.
        try { File.Delete(packagePath); } catch { }
        return false;
      }

      RhinoApp.WriteLine($"[Material] '{material.Name}' ({TypeLabel(material)}): "
        + $"packed with {texFiles.Count} texture file(s).");
      return true;
    }

    // Every texture path in the xml becomes a token + the file gets
    // queued for packing. Two shapes, handled in source order:
    //   absolute path            -> resolved as it stands
    //   bare filename in element -> resolved via the render-content
    //                               file search, then the document's
    //                               folder
    // Anything unresolvable is left alone; the material keeps its path.
    static string RewriteTexturePaths(RhinoDoc doc, string xml,
      Dictionary<string, string> packed, Manifest manifest)
    {
      var matches = new List<Match>();
      matches.AddRange(AbsolutePathRx.Matches(xml).Cast<Match>());
      matches.AddRange(BareNameRx.Matches(xml).Cast<Match>());
      if (matches.Count == 0) return xml;
      matches.Sort((a, b) => a.Index.CompareTo(b.Index));

      var sb = new StringBuilder(xml.Length);
      int at = 0;
      foreach (Match m in matches)
      {
        // Matches from the two patterns can overlap, since a bare name may sit inside an absolute
        // path. After sorting, the earlier-starting match is kept, and any match that begins
        // inside text already copied is dropped, so no span is rewritten twice.
        if (m.Index < at) continue;
        string decoded = WebUtility.HtmlDecode(m.Value);
        // A path written with doubled backslashes is an escaped string;
        // the single-backslash copy is what lands on disk, and the
        // replacement is escaped the same way.
        bool jsonEscaped = decoded.Length > 1 &&
          decoded.IndexOf("\\\\", 1, StringComparison.Ordinal) >= 0;
        string raw = jsonEscaped ? decoded.Replace("\\\\", "\\") : decoded;
        string found = ResolveFile(doc, raw);
        if (found == null)
        {
          // Only absolute or UNC paths are reported. A bare name that can't be resolved is often
          // not a file reference at all, so it is skipped silently.
          if (m.Value.IndexOf(':') >= 0
            || m.Value.StartsWith("\\\\", StringComparison.Ordinal))
            RhinoApp.WriteLine("[Material] texture not found, the asset "
              + "will ship without it: " + raw);
          continue;
        }
        string pkg;
        // The dictionary is keyed by resolved full path, ignoring case. A texture referenced
        // several times, or by both the shader and the fallback, is packed once and shares one
        // token.
        if (!packed.TryGetValue(found, out pkg))
        {
          // The numeric prefix keeps two different files with the same name apart. For example,
          // the third distinct file, C:\b\wood.png, becomes textures/02_wood.png. From the
          // hundredth file on, the prefix simply grows to three digits.
          pkg = TextureFolder + "/" + packed.Count.ToString("00") + "_"
            + SafeFileName(Path.GetFileName(found));
          packed[found] = pkg;
          manifest.Textures.Add(new ManifestTexture { File = pkg, Source = raw });
        }
        // Example token: %WELROLOR_MATERIAL_DIR%\textures\02_wood.png. In an escaped string every
        // backslash is doubled, including the one after the token. ExpandToken depends on exactly
        // that form.
        string token = DirToken + "\\" + pkg.Replace('/', '\\');
        if (jsonEscaped) token = token.Replace(@"\", @"\\");
        sb.Append(xml, at, m.Index - at);
        // The match was HTML-decoded for resolving, but the replacement goes back into XML, so it
        // is escaped again here.
        sb.Append(SecurityElement.Escape(token));
        at = m.Index + m.Length;
      }
      sb.Append(xml, at, xml.Length - at);
      return sb.ToString();
    }

    static string ResolveFile(RhinoDoc doc, string path)
    {
      if (string.IsNullOrWhiteSpace(path)) return null;
      // Non-rooted names skip this check and go to the render file search, then to the document's
      // folder.
      try { if (Path.IsPathRooted(path) && File.Exists(path))
        return Path.GetFullPath(path); }
      catch { }
      try
      {
        string f = Rhino.Render.Utilities.FindFile(doc, path, true);
        if (!string.IsNullOrEmpty(f) && File.Exists(f)) return Path.GetFullPath(f);
      }
      catch { }
      try
      {
        string folder = string.IsNullOrEmpty(doc?.Path)
          ? null : Path.GetDirectoryName(doc.Path);
        string name = Path.GetFileName(path);
        if (!string.IsNullOrEmpty(folder) && !string.IsNullOrEmpty(name))
        {
          string joined = Path.Combine(folder, name);
          if (File.Exists(joined)) return joined;
        }
      }
      catch { }
      return null;
    }

    /// <summary>Rhino's own plain-material simulation of a render
    /// material, as basic-material xml. This is what a machine without
    /// the material's plug-in shows instead.</summary>
    static string SimulationXml(RhinoDoc doc, RenderMaterial material)
    {
      try
      {
        var mat = material.ToMaterial(RenderTexture.TextureGeneration.Disallow);
        if (mat == null) return null;
        return RenderMaterial.CreateBasicMaterial(mat, doc)?.Xml;
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("[Material] no fallback for '"
          + material.Name + "': " + ex.Message);
        return null;
      }
    }

    // ---------------------------------------------------------------
    // Import into a live document
    // ---------------------------------------------------------------
    /// <summary>Puts a library material into the document's Render
    /// Materials list and returns it (null on any failure). Textures
    /// are unpacked into a per-asset cache folder and the material's
    /// tokens point there. An asset already imported returns the
    /// document's existing instance.</summary>
    public static RenderMaterial ImportIntoDocument(RhinoDoc doc, AssetLibrary.Asset asset)
    {
      if (doc == null || asset == null) return null;
      // Repeat imports of the same asset are detected through the marker in the material's notes,
      // not by name. Renaming the material keeps the match, but editing the notes breaks it.
      var existing = FindInDocument(doc, asset);
      if (existing != null) return existing;

      string package = PackagePath(asset);
      if (package == null)
      {
        RhinoApp.WriteLine("[Material] '" + asset.Name + "': package file missing.");
        return null;
      }

      string root = TextureRoot(asset);
      string xml, fallbackXml;
      Manifest manifest;
      try
      {
        using (var fs = File.OpenRead(package))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
        {
          xml = ReadText(zip, MaterialEntry);
          fallbackXml = ReadText(zip, FallbackEntry);
          manifest = JsonConvert.DeserializeObject<Manifest>(
            ReadText(zip, ManifestEntry) ?? "{}") ?? new Manifest();
          ExtractTextures(zip, root);
        }
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine($"[Material] '{asset.Name}': package unreadable ({ex.Message}).");
        return null;
      }

      // Preferred: the XML reads back as the manifest's own type. If it
      // doesn't, the owning plug-in is loaded and the XML tried once
      // more; failing that, the plain-Rhino simulation is used.
      var content = CreateContent(doc, xml, root, manifest.TypeId);
      // The second attempt is made only when a plug-in was actually loaded just now. A plug-in
      // that was already loaded would give the same result again.
      if (content == null && LoadOwnerPlugIn(manifest))
        content = CreateContent(doc, xml, root, manifest.TypeId);
      bool simulated = false;
      if (content == null)
      {
        // Guid.Empty accepts whatever type the fallback XML produces, which is a basic material.
        content = CreateContent(doc, fallbackXml, root, Guid.Empty);
        simulated = content != null;
      }
      if (content == null)
      {
        RhinoApp.WriteLine("[Material] '" + asset.Name + "' could not be created in this Rhino.");
        return null;
      }

      try
      {
        if (!string.IsNullOrWhiteSpace(asset.Name)) content.Name = asset.Name;
        content.Notes = TagNotes(content.Notes, asset);
      }
      catch { }
      if (!doc.RenderMaterials.Add(content))
      {
        RhinoApp.WriteLine("[Material] '" + asset.Name + "' could not be added to the document.");
        return null;
      }
      if (simulated)
        RhinoApp.WriteLine($"[Material] '{asset.Name}' is a"
          + $"{(manifest.IsEnscape ? "n Enscape" : " plug-in")} material "
          + $"({manifest.TypeName}) this Rhino can't load; added a plain "
          + $"Rhino material that simulates it.");
      return content;
    }

    // A result is only accepted when it came back as the expected
    // render-content type (any type when none is expected).
    static RenderMaterial CreateContent(RhinoDoc doc, string xml,
      string textureRoot, Guid expectedType)
    {
      if (string.IsNullOrWhiteSpace(xml)) return null;
      xml = ExpandToken(xml, textureRoot);
      // Every import carries its own instance ids, so a material
      // imported twice doesn't collide with the first copy.
      xml = FreshInstanceIds(xml);
      RenderMaterial content = null;
      try { content = RenderContent.FromXml(xml, doc) as RenderMaterial; }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("[Material] XML rejected: " + ex.Message);
      }
      // A result of the wrong type counts as failure. That makes the caller go on to load the
      // plug-in or use the fallback instead of keeping a mismatched material.
      if (content != null && expectedType != Guid.Empty
        && content.TypeId != expectedType)
      {
        return null;
      }
      return content;
    }

    // The plug-in that owns a material's render-content type. Rhino's
    // own content belongs to the core assembly, hence the skip.
    static PlugIn OwnerPlugIn(RenderMaterial material)
    {
      try
      {
        var assembly = material.GetType().Assembly;
        // Content defined by Rhino itself has no owning plug-in, which leaves PlugInId empty in
        // the manifest.
        return assembly == typeof(RenderMaterial).Assembly
          ? null : PlugIn.Find(assembly);
      }
      catch { return null; }
    }

    static bool LoadOwnerPlugIn(Manifest manifest)
    {
      bool loadedAny = false;
      try
      {
        var ids = new List<Guid>();
        if (manifest.PlugInId != Guid.Empty)
          ids.Add(manifest.PlugInId);
        if (manifest.IsEnscape)
          ids.AddRange(PlugIn.GetInstalledPlugIns()
            .Where(kv => (kv.Value ?? "").IndexOf("Enscape",
              StringComparison.OrdinalIgnoreCase) >= 0)
            .Select(kv => kv.Key));
        foreach (var id in ids.Distinct())
        {
          bool loaded, loadProtected;
          if (!PlugIn.PlugInExists(id, out loaded, out loadProtected)) continue;
          // Only plug-ins that are installed but not yet loaded can make this return true.
          if (!loaded && PlugIn.LoadPlugIn(id)) loadedAny = true;
        }
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("[Material] could not load the material's plug-in: "
          + ex.Message);
      }
      return loadedAny;
    }

    static string ExpandToken(string xml, string root)
    {
      // Trailing separators are trimmed because the token is always followed by its own separator.
      // Without this, a root ending in '\' would produce "dir\\textures".
      string dir = root.TrimEnd('\\', '/');
      // Escaped texture paths have doubled backslashes, and the
      // directory needs its own doubled form when it is substituted.
      xml = xml.Replace(DirToken + @"\\", SecurityElement.Escape(dir.Replace(@"\", @"\\")) + @"\\");
      return xml.Replace(DirToken, SecurityElement.Escape(dir));
    }

    /// <summary>
    /// Example: instance-id="{…}" keeps its braces, with a new upper-case GUID between them.
    /// </summary>
    static string FreshInstanceIds(string xml)
    {
      return InstanceIdRx.Replace(xml, m =>
        m.Groups[1].Value + m.Groups[2].Value
        + Guid.NewGuid().ToString("D").ToUpperInvariant()
        + m.Groups[3].Value + m.Groups[4].Value);
    }

    static void ExtractTextures(ZipArchive zip, string root)
    {
      foreach (var e in zip.Entries)
      {
        // Entries with an empty Name are directory entries. Only files under textures/ are
        // unpacked, and each is flattened to its own file name.
        if (string.IsNullOrEmpty(e.Name)
          || !e.FullName.StartsWith(TextureFolder + "/", StringComparison.Ordinal))
          continue;
        string dest = Path.Combine(root, TextureFolder, SafeFileName(e.Name));
        try
        {
          // Same name + same length is the same cached file.
          if (File.Exists(dest) && new FileInfo(dest).Length == e.Length)
            continue;
          Directory.CreateDirectory(Path.GetDirectoryName(dest));
          // The file is written to .tmp and moved into place, so a failed copy never leaves a
          // truncated texture under the real name.
          string tmp = dest + ".tmp";
          using (var src = e.Open())
          using (var dst = File.Create(tmp))
            src.CopyTo(dst);
          if (File.Exists(dest)) File.Delete(dest);
          File.Move(tmp, dest);
        }
        catch (Exception ex)
        {
          RhinoApp.WriteLine("[Material] could not unpack " + e.Name + ": " + ex.Message);
        }
      }
    }

    /// <summary>Assigns a render material to an object. When the object
    /// doesn't already take its material from itself, its material
    /// source is switched to the object and pointed at the document
    /// material that belongs to the render material.</summary>
    public static bool Assign(RhinoDoc doc, RhinoObject obj, RenderMaterial material)
    {
      if (doc == null || obj == null || material == null) return false;
      try
      {
        var attrs = obj.Attributes.Duplicate();
        attrs.RenderMaterial = material;
        // A negative MaterialIndex means the object has no document material to point at, even
        // when its source is already the object.
        if (attrs.MaterialSource != ObjectMaterialSource.MaterialFromObject
          || attrs.MaterialIndex < 0)
        {
          // Assignment fails if no live document material is linked to this render material's
          // instance id.
          int idx = MaterialIndexOf(doc, material);
          if (idx < 0) return false;
          attrs.MaterialSource = ObjectMaterialSource.MaterialFromObject;
          attrs.MaterialIndex = idx;
        }
        return doc.Objects.ModifyAttributes(obj, attrs, true);
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("[Material] assigning '" + material.Name + "' failed: "
          + ex.Message);
        return false;
      }
    }

    static int MaterialIndexOf(RhinoDoc doc, RenderMaterial material)
    {
      for (int i = 0; i < doc.Materials.Count; i++)
      {
        var m = doc.Materials[i];
        if (m != null && !m.IsDeleted && m.RenderMaterialInstanceId == material.Id)
          return i;
      }
      return -1;
    }

    static RenderMaterial FindInDocument(RhinoDoc doc, AssetLibrary.Asset asset)
    {
      if (string.IsNullOrEmpty(asset?.Id)) return null;
      string marker = AssetMarker + asset.Id;
      foreach (var mat in doc.RenderMaterials)
      {
        // A material whose notes can't be read can't be recognized.
        string notes = null;
        try { notes = mat?.Notes; } catch { }
        if (notes != null && notes.IndexOf(marker, StringComparison.Ordinal) >= 0)
          return mat;
      }
      return null;
    }

    static string TagNotes(string notes, AssetLibrary.Asset asset)
    {
      // Existing markers are removed before the new one is added, so re-tagging never accumulates
      // markers. For example, "old note welrolor-asset:a1" becomes "old note  welrolor-asset:B2", with
      // two spaces before the marker.
      string stripped = MarkerRx.Replace(notes ?? "", "").Trim();
      string mark = AssetMarker + asset.Id;
      return stripped.Length == 0 ? mark : stripped + "  " + mark;
    }

    static string PackagePath(AssetLibrary.Asset asset)
    {
      string file = asset?.Variants?.FirstOrDefault()?.GeometryFile;
      string path = file == null || asset.FolderPath == null
        ? null : Path.Combine(asset.FolderPath, file);
      return path != null && File.Exists(path) ? path : null;
    }

    /// <summary>AppData cache folder for an asset's textures; the
    /// material's tokens resolve here on this machine.</summary>
    static string TextureRoot(AssetLibrary.Asset asset)
    {
      // The asset id is passed through SafeFileName, so an id containing path characters can't
      // escape the cache folder.
      return Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData),
        "Welrolor", "AssetLibrary", "Materials", SafeFileName(asset.Id));
    }

    /// <summary>
    /// An empty or whitespace name becomes "texture". Every character invalid in a file name
    /// becomes '_'.
    /// </summary>
    static string SafeFileName(string name)
    {
      name = string.IsNullOrWhiteSpace(name) ? "texture" : name;
      foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
      // An unescaped '&' (or quote, or '%') in a file name would break
      // the xml or the token on import.
      return name.Replace('&', '_').Replace('\'', '_').Replace('%', '_');
    }

    // ---------------------------------------------------------------
    // Zip plumbing
    // ---------------------------------------------------------------
    static void WriteText(ZipArchive zip, string name, string text)
    {
      var e = zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal);
      // The text is written as UTF-8 without a byte-order mark.
      using (var writer = new StreamWriter(e.Open(), new UTF8Encoding(false)))
        writer.Write(text);
    }

    static string ReadText(ZipArchive zip, string name)
    {
      var e = zip.GetEntry(name);
      if (e == null) return null;
      using (var reader = new StreamReader(e.Open(), Encoding.UTF8))
        return reader.ReadToEnd();
    }

    // ---------------------------------------------------------------
    // Manifest (JSON, for humans digging into a library by hand)
    // ---------------------------------------------------------------
    class Manifest
    {
      public string Name { get; set; }
      public string TypeName { get; set; }
      public Guid TypeId { get; set; }
      public bool IsEnscape { get; set; }
      /// <summary>Owning plug-in, when not core.</summary>
      public Guid PlugInId { get; set; }
      public string PlugInName { get; set; }
      public DateTime CreatedUtc { get; set; }
      public int Format { get; set; } = 1;
      public List<ManifestTexture> Textures { get; set; } = new List<ManifestTexture>();
    }
    class ManifestTexture
    {
      public string File { get; set; }
      public string Source { get; set; }
    }
  }
}
