using System.Windows.Forms;

namespace HyperVRestore
{
    public enum PickerResult { Ok, Cancel, OK = Ok }

    /// <summary>The folder picker the windows open (a WinForms folder dialog), under each form its callers use.</summary>
    public class FolderPicker
    {
        private bool folderMode = true;
        private string title = string.Empty;
        private string selectedPath = string.Empty;

        public bool IsFolderPicker { get { return folderMode; } set { folderMode = value; } }
        public string Title { get { return title; } set { title = value; } }
        public string FileName { get { return selectedPath; } }
        public void SetPickFolders(bool value) { folderMode = value; }
        public void SetFolderMode(bool value) { folderMode = value; }
        public void SetTitle(string value) { title = value; }

        public PickerResult ShowDialog()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = title;
                dialog.ShowNewFolderButton = true;
                if (dialog.ShowDialog() != DialogResult.OK)
                    return PickerResult.Cancel;
                selectedPath = dialog.SelectedPath;
                return PickerResult.Ok;
            }
        }

        public PickerResult ShowPicker() { return ShowDialog(); }
        public string GetSelectedPath() { return selectedPath; }
    }
}
