/// <summary>
/// Holds SnapshotInfo entries in an untyped ArrayList. Adds wrap a snapshot tree or a reference,
/// name, description and three flags in a new entry. Removal asks the entry to remove its snapshot
/// before it leaves the list.
/// </summary>
public sealed class SnapshotItemList : System.Collections.ArrayList
{
  public SnapshotItemList()
  {
    return;
  }

  public void Add(VimApi_60.VirtualMachineSnapshotTree vimApi_60VirtualMachineSnapshotTree)
  {
    SnapshotInfo @object = new SnapshotInfo(vimApi_60VirtualMachineSnapshotTree);
    this.Add(@object);
  }

  public void Add(VimApi_60.ManagedObjectReference vimApi_60ManagedObjectReference, string name, string description, bool flag1, bool flag2, bool flag3)
  {
    SnapshotInfo @object = new SnapshotInfo(vimApi_60ManagedObjectReference, name, description, flag1, flag2, flag3);
    this.Add(@object);
  }

  public void Remove(SnapshotInfo snapshotInfo)
  {
    // The snapshot goes first, so if RemoveSnapshot throws, the entry stays in the list.
    snapshotInfo.RemoveSnapshot();
    base.Remove(snapshotInfo);
  }
}
