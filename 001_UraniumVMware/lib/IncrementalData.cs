using System.Collections.Generic;

/// <summary>One backup folder of a chain: its date, its disks' change ids, whether it is whole.</summary>
public sealed class IncrementalData
{
    public long backupDate;
    public List<Disk> disks;
    public bool valid;
    public string path;

    public IncrementalData(long backupDate, List<Disk> disks, bool valid, string path)
    {
        this.backupDate = backupDate;
        this.disks = disks;
        this.valid = valid;
        this.path = path;
    }
}

public sealed class Disk
{
    public string name;
    public string changeId;
    public string oldChangeId;

    public Disk(string name, string changeId, string oldChangeId)
    {
        this.name = name;
        this.changeId = changeId;
        this.oldChangeId = oldChangeId;
    }
}
