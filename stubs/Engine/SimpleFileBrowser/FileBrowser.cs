// Stand-in of the Simple File Browser plug-in: the load dialog. Nobody sits at the dialog here: it
// stays open until Choose (the user picks files) or Cancel is called, e.g. by a test.
namespace SimpleFileBrowser
{
    public class FileBrowser
    {
        public enum PickMode { Files = 0, Folders = 1, FilesAndFolders = 2 }

        public delegate void OnSuccess(string[] paths);

        public delegate void OnCancel();

        private static OnSuccess success;
        private static OnCancel cancel;

        public static bool IsOpen { get; private set; }

        /// <summary>Which extensions the dialog lists (nothing is listed here).</summary>
        public static void SetFilters(bool showAllFilesFilter, params string[] filters)
        {
        }

        public static bool ShowLoadDialog(OnSuccess onSuccess, OnCancel onCancel, PickMode pickMode, bool allowMultiSelection = false,
            string initialPath = null, string initialFilename = null, string title = "Load", string loadButtonText = "Select")
        {
            if (IsOpen)
            {
                return false;
            }
            success = onSuccess;
            cancel = onCancel;
            IsOpen = true;
            return true;
        }

        /// <summary>Stand-in: the user picks these paths in the open dialog.</summary>
        public static void Choose(params string[] paths)
        {
            OnSuccess s = success;
            Close();
            s?.Invoke(paths);
        }

        /// <summary>Stand-in: the user closes the open dialog.</summary>
        public static void Cancel()
        {
            OnCancel c = cancel;
            Close();
            c?.Invoke();
        }

        private static void Close()
        {
            IsOpen = false;
            success = null;
            cancel = null;
        }
    }
}
