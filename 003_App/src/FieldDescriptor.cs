/// <summary>A field of FieldRegistry: its id and its position, which GetPosition() gives for the sort.</summary>
internal sealed class FieldDescriptor
{
    private readonly int id;
    private readonly int position;

    public FieldDescriptor(int id, int position)
    {
        this.id = id;
        this.position = position;
    }

    public int GetId()
    {
        return id;
    }

    public int GetPosition()
    {
        return position;
    }
}
