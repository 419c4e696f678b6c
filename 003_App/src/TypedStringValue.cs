internal sealed class TypedStringValue : ValueNode
{
    private string text;

    public TypedStringValue()
        : base()
    {
    }

    public string GetText()
    {
        return this.text;
    }

    public void SetText(string text)
    {
        this.text = text;
    }

    public override byte GetNodeKind()
    {
        return 3;
    }
}
