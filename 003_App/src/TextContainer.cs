using System.Collections.ObjectModel;

/// <summary>Base of ContentElement: a name, a text and the child items XAML content goes to.</summary>
public abstract class TextContainer
{
    private readonly Collection<object> items = new Collection<object>();

    protected TextContainer() : this(string.Empty, string.Empty) { }
    protected TextContainer(string name) : this(name, string.Empty) { }
    protected TextContainer(string name, string text)
    {
        Name = name;
        Text = text;
    }

    public string Name { get; set; }
    public string Text { get; set; }
    public Collection<object> Items { get { return items; } }
}
