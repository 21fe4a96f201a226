/*
 * Stores the scatter library as indented JSON under a root folder and turns it back into Group,
 * BlocksSet and BlockEntry objects for the UI. The root comes from a settings file in the roaming
 * application data folder, or else a folder under Documents, and GetLibraryRoot reads that file
 * again on every path lookup. LoadLibrary rebuilds each thumbnail path from the block name and the
 * user name, and puts a Favorites group at index 0 whose sets are the same objects as the flagged
 * sets in their own groups. SaveLibrary writes no sets for that group, so favorite membership
 * survives only through each set's IsFavorite flag. LoadLibrary sets _unreadableLibraryFile and
 * SaveLibrary checks it, so a failed load stops later saves from replacing that file.
 */
using Newtonsoft.Json;
using Rhino;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using UI;

namespace Welrolor.ScatterLibrary
{
  /// <summary>
  /// JSON-backed persistence for the scatter library. By default the library lives at
  /// %USERPROFILE%\Documents\Welrolor\ScatterLibrary\library.json, with thumbnails in its
  /// thumbnails\{DefName}_{Username}.png. The library root can be overridden via
  /// %APPDATA%\Welrolor\scatter_settings.json.
  /// </summary>
  public static class ScatterLibraryStore
  {
    /// <summary>
    /// Also names the folder under Documents in DefaultLibraryRoot.
    /// </summary>
    private const string SettingsFolderName = "Welrolor";
    private const string SettingsFileName = "scatter_settings.json";
    private const string LibraryFileName = "library.json";
    private const string ThumbnailsFolderName = "thumbnails";

    // Library file that could not be read, nor copied aside, on the last load; it is not
    // overwritten by a save.
    private static string _unreadableLibraryFile;

    /// <summary>
    /// Resolved Windows username, sanitized for use as a filename suffix.
    /// </summary>
    public static string Username
    {
      get
      {
        // Computed on each read, so thumbnail names follow the current account; an empty user name
        // becomes "_".
        return SanitizeFilename(System.Environment.UserName);
      }
    }

    private static string SettingsFilePath
    {
      get
      {
        var appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, SettingsFolderName, SettingsFileName);
      }
    }

    private static string DefaultLibraryRoot
    {
      get
      {
        var docs = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
        return Path.Combine(docs, SettingsFolderName, "ScatterLibrary");
      }
    }

    /// <summary>
    /// Returns the current library root directory (user-configurable via SetLibraryRoot).
    /// Default: %USERPROFILE%\Documents\Welrolor\ScatterLibrary
    /// </summary>
    public static string GetLibraryRoot()
    {
      // Reading the settings on every call lets a root written by SetLibraryRoot take effect at
      // the next lookup without any cached state.
      var root = ReadSettingsRoot();
      if (string.IsNullOrWhiteSpace(root))
        root = DefaultLibraryRoot;
      // A failure to create the folders is only logged; the root is still returned and later file
      // access at it may fail.
      try
      {
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(Path.Combine(root, ThumbnailsFolderName));
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine($"ScatterLibraryStore: failed to create library directories at '{root}': {ex.Message}");
      }
      return root;
    }

    /// <summary>
    /// Sets a new library root. If migrate=true, moves library.json and the thumbnails from the old root to the new root.
    /// </summary>
    public static bool SetLibraryRoot(string newRoot, bool migrate)
    {
      if (string.IsNullOrWhiteSpace(newRoot))
        return false;
      // GetLibraryRoot also creates the old root's folders if they are missing.
      var oldRoot = GetLibraryRoot();
      string oldFull;
      string newFull;
      try
      {
        // Both paths are made absolute so relative forms or extra separators compare equal; a path
        // that cannot be resolved returns false.
        oldFull = Path.GetFullPath(oldRoot);
        newFull = Path.GetFullPath(newRoot);
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine($"ScatterLibraryStore: invalid path '{newRoot}': {ex.Message}");
        return false;
      }

      // The same folder, compared case-insensitively, returns true with no migration and no
      // settings write.
      if (string.Equals(oldFull, newFull, StringComparison.OrdinalIgnoreCase))
        return true;

      try
      {
        Directory.CreateDirectory(newRoot);
        Directory.CreateDirectory(Path.Combine(newRoot, ThumbnailsFolderName));

        // Files at the new root with the same names are deleted and replaced by the old ones. If
        // any step throws, WriteSettingsRoot is not reached and the old root stays in effect,
        // while files moved before the failure remain at the new root.
        if (migrate)
        {
          var oldLibraryFile = Path.Combine(oldRoot, LibraryFileName);
          var newLibraryFile = Path.Combine(newRoot, LibraryFileName);
          if (File.Exists(oldLibraryFile))
          {
            if (File.Exists(newLibraryFile))
              File.Delete(newLibraryFile);
            File.Move(oldLibraryFile, newLibraryFile);
          }

          var oldThumbs = Path.Combine(oldRoot, ThumbnailsFolderName);
          var newThumbs = Path.Combine(newRoot, ThumbnailsFolderName);
          if (Directory.Exists(oldThumbs))
          {
            // Only top-level files are moved; a subfolder stays behind and keeps the old
            // thumbnails folder from being deleted.
            foreach (var f in Directory.GetFiles(oldThumbs))
            {
              var dest = Path.Combine(newThumbs, Path.GetFileName(f));
              if (File.Exists(dest))
                File.Delete(dest);
              File.Move(f, dest);
            }
            // Remove old thumbs dir if empty.
            try
            {
              // Cleanup failures are swallowed because the move itself has already succeeded.
              if (!Directory.EnumerateFileSystemEntries(oldThumbs).Any())
                Directory.Delete(oldThumbs);
            }
            catch { }
          }
        }

        // Stores newRoot as passed, not newFull; WriteSettingsRoot rethrows on failure, which the
        // catch below turns into false.
        WriteSettingsRoot(newRoot);
        return true;
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine($"ScatterLibraryStore: failed to set library root to '{newRoot}': {ex.Message}");
        return false;
      }
    }

    /// <summary>
    /// Path to a block's thumbnail PNG for the current user.
    /// </summary>
    public static string GetThumbnailPath(string blockDefinitionName)
    {
      // Name and user are joined before sanitizing, e.g. block "A:B" for user "user1" gives
      // "A_B_user1.png"; two names that differ only in invalid characters map to the same file.
      var safeName = SanitizeFilename(blockDefinitionName + "_" + Username);
      return Path.Combine(GetLibraryRoot(), ThumbnailsFolderName, safeName + ".png");
    }

    /// <summary>
    /// Walks the provided groups and rebinds each block's ThumbnailPath (e.g. after a library-root change).
    /// </summary>
    public static void RefreshThumbnailPaths(ObservableCollection<object> groups)
    {
      // Each lookup reads the settings again. Favorites sets are the same objects as in their
      // source groups, so they are simply assigned twice with the same value.
      if (groups == null)
        return;
      foreach (var gObj in groups)
      {
        if (!(gObj is Group group))
          continue;
        foreach (var bsObj in group.BlocksSets)
        {
          if (!(bsObj is BlocksSet bs))
            continue;
          foreach (var bObj in bs.Blocks)
          {
            if (!(bObj is BlockEntry be))
              continue;
            be.ThumbnailPath = GetThumbnailPath(be.BlockDefinitionName);
          }
        }
      }
    }

    /// <summary>
    /// Loads the library JSON. Returns a fresh group list with Favorites + My Library if no file exists.
    /// Restores Favorites Group.BlocksSets from BlocksSet.IsFavorite metadata.
    /// </summary>
    public static ObservableCollection<object> LoadLibrary()
    {
      var libFile = Path.Combine(GetLibraryRoot(), LibraryFileName);
      var result = new ObservableCollection<object>();
      // Cleared first so a successful load lifts a save block left by an earlier failed load.
      _unreadableLibraryFile = null;

      // A missing file yields the two default groups, Favorites first.
      if (!File.Exists(libFile))
      {
        result.Add(CreateFavoritesGroup());
        result.Add(new Group { Name = new StringBinding { Text = "My Library" } });
        return result;
      }

      try
      {
        var json = File.ReadAllText(libFile);
        var dto = JsonConvert.DeserializeObject<LibraryDto>(json);
        // Empty JSON or the literal null deserializes to a null dto and gets the same defaults.
        if (dto?.Groups == null || dto.Groups.Count == 0)
        {
          result.Add(CreateFavoritesGroup());
          result.Add(new Group { Name = new StringBinding { Text = "My Library" } });
          return result;
        }

        Group favoritesGroup = null;
        var favoriteSets = new List<BlocksSet>();

        foreach (var gDto in dto.Groups)
        {
          var g = new Group
          {
            Name = new StringBinding { Text = gDto.Name ?? "Group" },
            IsFavorites = gDto.IsFavorites,
          };
          foreach (var bsDto in gDto.BlocksSets ?? new List<BlocksSetDto>())
          {
            var bs = new BlocksSet
            {
              Name = new StringBinding { Text = bsDto.Name ?? "Blocks" },
              IsFavorite = new BooleanBinding { Active = bsDto.IsFavorite },
              ParentGroup = g,
            };
            foreach (var bDto in bsDto.Blocks ?? new List<BlockEntryDto>())
            {
              // Entries without a name are dropped; the thumbnail path is never read from the
              // file, only derived.
              if (string.IsNullOrEmpty(bDto.BlockDefinitionName))
                continue;
              bs.Blocks.Add(new BlockEntry
              {
                BlockDefinitionName = bDto.BlockDefinitionName,
                ThumbnailPath = GetThumbnailPath(bDto.BlockDefinitionName),
              });
            }
            g.BlocksSets.Add(bs);
            // Flagged sets are collected in file order across all groups, including any stored
            // under the Favorites group itself.
            if (bsDto.IsFavorite)
              favoriteSets.Add(bs);
          }
          // Only the first group flagged IsFavorites becomes the Favorites slot; any later ones
          // load as ordinary groups.
          if (g.IsFavorites && favoritesGroup == null)
            favoritesGroup = g;
          result.Add(g);
        }

        // Reconcile: the Favorites group is the one flagged IsFavorites=true.
        if (favoritesGroup == null)
        {
          // No favorites group in the file — synthesize one at slot 0.
          favoritesGroup = CreateFavoritesGroup();
          result.Insert(0, favoritesGroup);
        }
        else if (result.IndexOf(favoritesGroup) != 0)
        {
          // Normalize: Favorites group must live at slot 0.
          result.Remove(favoritesGroup);
          result.Insert(0, favoritesGroup);
        }

        // Favorites slot's BlocksSets is a virtual projection of flagged sets — clear persisted
        // entries and re-attach live BlocksSet references.
        favoritesGroup.BlocksSets.Clear();
        // Whatever the file listed under Favorites is discarded, and the flagged sets are added as
        // shared references, so their ParentGroup stays the group they were loaded in.
        foreach (var bs in favoriteSets)
          favoritesGroup.BlocksSets.Add(bs);
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine($"ScatterLibraryStore: failed to load library: {ex.Message}");
        // Marks the file so SaveLibrary will not overwrite it while it exists.
        _unreadableLibraryFile = libFile;
        // A copy kept aside lets later saves replace the file without losing its only copy.
        try { File.Copy(libFile, libFile + ".bak", true); _unreadableLibraryFile = null; }
        catch { }
        // Drops any groups built before the failure; the result holds only an empty Favorites
        // group, without My Library.
        result.Clear();
        result.Add(CreateFavoritesGroup());
      }

      return result;
    }

    /// <summary>
    /// Serializes the supplied group tree to JSON. The Favorites slot's blocks are NOT persisted as
    /// their own copies — IsFavorite metadata is recovered from the source BlocksSet in non-favorites groups.
    /// </summary>
    public static void SaveLibrary(ObservableCollection<object> groups)
    {
      if (groups == null)
        return;

      try
      {
        var dto = new LibraryDto
        {
          Groups = new List<GroupDto>(),
        };

        foreach (var gObj in groups)
        {
          if (!(gObj is Group group))
            continue;

          var gDto = new GroupDto
          {
            Name = group.Name?.Text ?? "Group",
            IsFavorites = group.IsFavorites,
            BlocksSets = new List<BlocksSetDto>(),
          };

          // The Favorites group is written with an empty set list; its contents are rebuilt on
          // load from the IsFavorite flags saved with each set.
          if (!group.IsFavorites)
          {
            foreach (var bsObj in group.BlocksSets)
            {
              if (!(bsObj is BlocksSet bs))
                continue;

              var bsDto = new BlocksSetDto
              {
                Name = bs.Name?.Text ?? "Blocks",
                IsFavorite = bs.IsFavorite?.Active ?? false,
                Blocks = new List<BlockEntryDto>(),
              };
              foreach (var bObj in bs.Blocks)
              {
                if (!(bObj is BlockEntry be))
                  continue;
                if (string.IsNullOrEmpty(be.BlockDefinitionName))
                  continue;
                // Only the definition name is stored; ThumbnailPath is recomputed from it on load.
                bsDto.Blocks.Add(new BlockEntryDto { BlockDefinitionName = be.BlockDefinitionName });
              }
              gDto.BlocksSets.Add(bsDto);
            }
          }

          dto.Groups.Add(gDto);
        }

        var libFile = Path.Combine(GetLibraryRoot(), LibraryFileName);
        // The block applies only while the root still points at the unreadable file and that file
        // exists; after a root change or deletion the save goes ahead.
        if (string.Equals(_unreadableLibraryFile, libFile, StringComparison.OrdinalIgnoreCase) && File.Exists(libFile))
        {
          RhinoApp.WriteLine($"ScatterLibraryStore: not saving library; '{libFile}' could not be loaded and is kept unchanged.");
          return;
        }
        var json = JsonConvert.SerializeObject(dto, Formatting.Indented);
        // Writes straight over the existing file rather than through a temporary copy.
        File.WriteAllText(libFile, json);
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine($"ScatterLibraryStore: failed to save library: {ex.Message}");
      }
    }

    private static Group CreateFavoritesGroup()
    {
      return new Group
      {
        Name = new StringBinding { Text = "Favorites" },
        IsFavorites = true,
        IsExpanded = new BooleanBinding { Active = true },
      };
    }

    private static string ReadSettingsRoot()
    {
      try
      {
        if (!File.Exists(SettingsFilePath))
          return null;
        var json = File.ReadAllText(SettingsFilePath);
        var dto = JsonConvert.DeserializeObject<SettingsDto>(json);
        // Any read or parse error, or a blank root, falls back to the default root without
        // logging.
        return string.IsNullOrWhiteSpace(dto?.LibraryRoot) ? null : dto.LibraryRoot;
      }
      catch
      {
        return null;
      }
    }

    private static void WriteSettingsRoot(string root)
    {
      try
      {
        var dir = Path.GetDirectoryName(SettingsFilePath);
        if (!string.IsNullOrEmpty(dir))
          Directory.CreateDirectory(dir);
        var dto = new SettingsDto { LibraryRoot = root };
        File.WriteAllText(SettingsFilePath, JsonConvert.SerializeObject(dto, Formatting.Indented));
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine($"ScatterLibraryStore: failed to write settings: {ex.Message}");
        // Rethrown so SetLibraryRoot reports failure instead of claiming a root it did not save.
        throw;
      }
    }

    private static string SanitizeFilename(string name)
    {
      // A null or empty name becomes "_", so a filename is never empty.
      if (string.IsNullOrEmpty(name))
        return "_";
      foreach (var c in Path.GetInvalidFileNameChars())
        name = name.Replace(c, '_');
      return name;
    }

    private class SettingsDto
    {
      public string LibraryRoot { get; set; }
    }

    /// <summary>
    /// Json.NET uses these property names as keys: Groups, each with Name, IsFavorites and
    /// BlocksSets, each with Name, IsFavorite and Blocks holding BlockDefinitionName.
    /// </summary>
    private class LibraryDto
    {
      public List<GroupDto> Groups { get; set; }
    }

    private class GroupDto
    {
      public string Name { get; set; }
      public bool IsFavorites { get; set; }
      public List<BlocksSetDto> BlocksSets { get; set; }
    }

    private class BlocksSetDto
    {
      public string Name { get; set; }
      public bool IsFavorite { get; set; }
      public List<BlockEntryDto> Blocks { get; set; }
    }

    private class BlockEntryDto
    {
      public string BlockDefinitionName { get; set; }
    }
  }
}
