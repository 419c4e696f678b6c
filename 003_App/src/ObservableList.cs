using System.Collections.ObjectModel;

/// <summary>The observable list NamedItemCollection keeps its shortcut savers in.</summary>
internal class ObservableList<T> : ObservableCollection<T>
{
}

/// <summary>A shortcut that can be saved, known by its name (ShortcutBuilder is one).</summary>
public interface IShortcutSaver
{
    string GetName();
}
