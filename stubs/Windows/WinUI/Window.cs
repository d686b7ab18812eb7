// Stand-in for WinUI's Microsoft.UI.Xaml.Window and the C#/WinRT interop helpers (WinRT.Interop):
// nothing is drawn; each window gets its own non-zero handle, which pickers need before they may open.
namespace Microsoft.UI.Xaml
{
    public class Window
    {
        private static long _nextHandle = 0x10000;

        internal IntPtr Handle { get; } = new(Interlocked.Add(ref _nextHandle, 4));

        public string Title { get; set; } = string.Empty;
        public object? Content { get; set; }

        public void Activate() { }

        public void Close() { }
    }
}

namespace WinRT.Interop
{
    public static class WindowNative
    {
        public static IntPtr GetWindowHandle(object target) =>
            (target as Microsoft.UI.Xaml.Window)?.Handle ?? throw new ArgumentException("Not a window", nameof(target));
    }

    public static class InitializeWithWindow
    {
        public static void Initialize(object target, IntPtr hwnd) =>
            (target as IInitializeWithWindow ?? throw new InvalidCastException("Target does not take an owner window")).Initialize(hwnd);
    }

    /// <summary>What a picker implements to take its owner window (IInitializeWithWindow).</summary>
    internal interface IInitializeWithWindow
    {
        void Initialize(IntPtr hwnd);
    }
}
