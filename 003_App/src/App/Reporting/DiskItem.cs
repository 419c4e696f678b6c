namespace App.Reporting
{
    /// <summary>A row of the disk list of DiskSelectionWindow: the drive (GetDrive), its display name and sizes.</summary>
    public sealed class DiskItem
    {
        private readonly string drive;

        public DiskItem(string drive, string name, string freeSpace, string totalSpace)
        {
            this.drive = drive;
            Name = name;
            FreeSpace = freeSpace;
            TotalSpace = totalSpace;
        }

        public string Name { get; private set; }
        public string FreeSpace { get; private set; }
        public string TotalSpace { get; private set; }

        public string GetDrive()
        {
            return drive;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
