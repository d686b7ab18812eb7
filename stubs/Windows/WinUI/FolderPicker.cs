// Stand-in for WinRT's Windows.Storage.Pickers.FolderPicker (desktop WinUI 3): no dialog here; the folder "picked" is
// $MAUI_PICKED_FOLDER (unset, empty or missing = the user cancelled). Like WinUI desktop, it refuses to open without
// an owner window set through WinRT.Interop.InitializeWithWindow.
using System.Runtime.InteropServices;

namespace Windows.Storage
{
    public sealed class StorageFolder
    {
        internal StorageFolder(string path) => Path = path;

        public string Path { get; }
    }
}

namespace Windows.Storage.Pickers
{
    public sealed class FolderPicker : WinRT.Interop.IInitializeWithWindow
    {
        private IntPtr _owner;

        public IList<string> FileTypeFilter { get; } = new List<string>();

        void WinRT.Interop.IInitializeWithWindow.Initialize(IntPtr hwnd) => _owner = hwnd;

        public Task<StorageFolder?> PickSingleFolderAsync()
        {
            if (_owner == IntPtr.Zero)
                throw new COMException("Invalid window handle. (0x80070578)", unchecked((int)0x80070578));
            var path = Environment.GetEnvironmentVariable("MAUI_PICKED_FOLDER");
            return Task.FromResult(string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)
                ? null
                : new StorageFolder(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))));
        }
    }
}
