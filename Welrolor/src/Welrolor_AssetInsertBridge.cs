using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Welrolor.AssetLibrary;

namespace Welrolor;

public static class Welrolor_AssetInsertBridge
{
	/// <summary>Assets awaiting insertion.</summary>
	public static IReadOnlyList<Asset> PendingAssets;

	/// <summary>Tag prefix written into an instance definition's description, followed by its asset's id.</summary>
	private const string AssetDefTag = "welrolor-asset:";

	/// <summary>True when the asset's first variant's geometry file is a .json spec.</summary>
	public static bool IsSizable(Asset asset) =>
		asset?.Variants?.FirstOrDefault()?.GeometryFile is { } f
		&& f.EndsWith(".json", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Inserts one asset at the world origin. An asset whose definition is already in the document
	/// becomes an instance of it; otherwise the first variant's geometry file is imported, and each
	/// imported block's definition is renamed to the asset's name and tagged with the asset's id.
	/// </summary>
	public static List<Guid> ImportAssetAtOrigin(RhinoDoc doc, Asset asset)
	{
		var added = new List<Guid>();
		if (doc == null || asset == null)
			return added;

		// Already committed to this document: an instance of the existing definition — the normal
		// reference; edit the definition and every instance follows.
		InstanceDefinition existing = FindDefinitionForAsset(doc, asset);
		if (existing != null)
		{
			// Placed at the origin with the identity transform; the file is not imported again.
			Guid id = doc.Objects.AddInstanceObject(existing.Index, Transform.Identity);
			if (id != Guid.Empty)
				added.Add(id);
			return added;
		}

		string relative = asset.Variants?.FirstOrDefault()?.GeometryFile;
		string path = relative != null && asset.FolderPath != null
			? System.IO.Path.Combine(asset.FolderPath, relative) : null;
		if (path == null || !System.IO.File.Exists(path))
			return added;

		// Snapshot before the import so whatever it adds can be identified afterwards.
		var before = new System.Collections.Generic.HashSet<Guid>();
		foreach (RhinoObject o in doc.Objects)
			before.Add(o.Id);

		if (!doc.Import(path))
			return added;

		foreach (RhinoObject imported in doc.Objects.Where(o => !before.Contains(o.Id)))
		{
			added.Add(imported.Id);
			// Only top-level block instances get renamed and tagged; loose geometry is only
			// returned.
			if (imported is InstanceObject inst && inst.InstanceDefinition != null)
			{
				InstanceDefinition def = inst.InstanceDefinition;
				string display = string.IsNullOrWhiteSpace(asset.Name) ? def.Name : asset.Name;
				string tagged = TagDescription(def.Description, asset);
				// A second insert of the same asset would collide on an identical internal name.
				try
				{
					if (!doc.InstanceDefinitions.Modify(def, display, tagged, true))
						doc.InstanceDefinitions.Modify(def, def.Name, tagged, true);
				}
				catch { /* renaming is optional; the import itself succeeded */ }
			}
		}

		return added;
	}

	/// <summary>Description = asset id tag, plus whatever the variant carried before.</summary>
	private static string TagDescription(string description, Asset asset)
	{
		string tag = AssetDefTag + asset.Id;
		string existing = description ?? "";
		// Ordinal substring check, so re-tagging never duplicates the tag. A longer id that
		// contains this one would also match.
		if (existing.IndexOf(tag, StringComparison.Ordinal) < 0)
			return string.IsNullOrWhiteSpace(existing) ? tag : existing + "  " + tag;
		return existing;
	}

	/// <summary>The instance definition this document already holds for the asset, or null.</summary>
	private static InstanceDefinition FindDefinitionForAsset(RhinoDoc doc, Asset asset)
	{
		// With no id there is nothing to tag by, so the file is always imported again.
		if (doc == null || string.IsNullOrEmpty(asset?.Id))
			return null;
		string tag = AssetDefTag + asset.Id;
		for (int i = 0; i < doc.InstanceDefinitions.Count; i++)
		{
			InstanceDefinition def = doc.InstanceDefinitions[i];
			// The first match in index order wins; deleted definitions are skipped so a stale tag
			// doesn't block a re-import.
			if (def != null
				&& !def.IsDeleted
				&& def.Description != null
				&& def.Description.IndexOf(tag, StringComparison.Ordinal) >= 0)
				return def;
		}
		return null;
	}
}
