using System.Collections.ObjectModel;
using UI;

namespace Welrolor.ScatterLibrary
{
  /// <summary>
  /// Top-level collapsible header in the Overview tab.
  /// </summary>
  public class Group
  {
    /// <summary>
    /// Each binding gets its own instance per group, so toggling one group's state never affects
    /// another.
    /// </summary>
    public StringBinding Name { get; set; } = new StringBinding { Text = "Group" };
    public BooleanBinding Selected { get; set; } = new BooleanBinding();
    public BooleanBinding IsExpanded { get; set; } = new BooleanBinding { Active = true };
    /// <summary>
    /// Only one group should carry this flag: the loader treats the first flagged group as
    /// Favorites and moves it to index 0.
    /// </summary>
    public bool IsFavorites { get; set; }

    /// <summary>
    /// ObservableCollection of BlocksSet items.
    /// </summary>
    public ObservableCollection<object> BlocksSets { get; set; } = new ObservableCollection<object>();
  }
}
