/*
 * Event data holding one integer index, set only by the constructor and read through GetIndex.
 */
using System;

internal sealed class IndexChangedEventArgs : EventArgs
{
    private int index;

    public IndexChangedEventArgs(int index)
    {
        this.SetIndex(index);
    }

    public int GetIndex()
    {
        return this.index;
    }

    private void SetIndex(int value)
    {
        this.index = value;
    }
}
