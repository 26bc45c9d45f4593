// Stand-in for the Gat.Controls open dialog, which no package registry serves. It draws no window
// of its own: Show hands on to the Windows Forms folder browser, as MainWindow's other "..."
// buttons do.
using System.Windows.Forms;

namespace Gat.Controls
{
    public class OpenDialogView
    {
        public object DataContext { get; set; } = new OpenDialogViewModel();

        /// <summary>
        /// The dialog opens at this folder.
        /// </summary>
        public void AddFolderToInitializedList(string folder)
        {
            ((OpenDialogViewModel)DataContext).InitialFolder = folder;
        }
    }

    public class OpenDialogViewModel
    {
        internal string InitialFolder;
        public bool IsDirectoryChooser { get; set; }
        public string Caption { get; set; }
        public string ExtraComment { get; set; }
        public string FileNameText { get; set; }
        public Folder SelectedFolder { get; private set; }

        /// <summary>
        /// Returns true with SelectedFolder set when a folder is chosen, false on Cancel.
        /// </summary>
        public bool? Show()
        {
            using (var folderDialog = new FolderBrowserDialog())
            {
                folderDialog.SelectedPath = InitialFolder;
                folderDialog.Description = Caption + "\n" + ExtraComment;
                if (DialogResult.OK != folderDialog.ShowDialog())
                {
                    return false;
                }
                SelectedFolder = new Folder { Path = folderDialog.SelectedPath };
                return true;
            }
        }
    }

    public class Folder
    {
        public string Path { get; set; }
    }
}
