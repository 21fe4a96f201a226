using System.Collections.ObjectModel;
using UI;

namespace Welrolor.ScatterLibrary
{
  /// <summary>
  /// A named set of blocks within a Group.
  /// </summary>
  public class BlocksSet
  {
    /// <summary>
    /// ParentGroup is the set's real owner; a favourite set also appears in the Favorites group
    /// without changing this.
    /// </summary>
    public Group ParentGroup { get; set; }
    public StringBinding Name { get; set; } = new StringBinding { Text = "Blocks" };
    public BooleanBinding Selected { get; set; } = new BooleanBinding();
    public BooleanBinding IsExpanded { get; set; } = new BooleanBinding { Active = true };
    /// <summary>
    /// This flag alone decides favourite membership on disk; the Favorites group's own list is
    /// rebuilt from it on load.
    /// </summary>
    public BooleanBinding IsFavorite { get; set; } = new BooleanBinding();

    /// <summary>
    /// ObservableCollection of BlockEntry items.
    /// </summary>
    public ObservableCollection<object> Blocks { get; set; } = new ObservableCollection<object>();
  }

  /// <summary>
  /// A single block (block definition reference) within a BlocksSet.
  /// </summary>
  public class BlockEntry
  {
    /// <summary>
    /// This is the only field saved to disk; ThumbnailPath is worked out again from it and the
    /// library root.
    /// </summary>
    public string BlockDefinitionName { get; set; }
    public string ThumbnailPath { get; set; }
  }
}
