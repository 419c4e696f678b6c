using System.ComponentModel;

namespace Virtualization.HyperV
{
    /// <summary>A disk of a backup that the user may leave out of a restore.</summary>
    public partial class SelectableDrive : INotifyPropertyChanged
    {
        private bool m_selectedForBackup = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public string name { get; set; }
        public string filePath { get; set; }
        public string fileName { get; set; }

        public SelectableDrive(string name, string filePath, string fileName)
        {
            this.name = name;
            this.filePath = filePath;
            this.fileName = fileName;
        }

        public bool selectedForBackup
        {
            get { return m_selectedForBackup; }
            set
            {
                m_selectedForBackup = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("selectedForBackup"));
            }
        }
    }
}
