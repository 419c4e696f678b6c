/// <summary>A shortcut that can be saved, known by its name (ShortcutBuilder is one).</summary>
public interface IShortcutSaver
{
    string GetName();
}
