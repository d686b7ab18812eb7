// Stand-in for WinUI's Microsoft.UI.Colors and WinRT's Windows.UI.Color: only the colours the app names.
namespace Windows.UI
{
    public struct Color
    {
        public byte A;
        public byte R;
        public byte G;
        public byte B;

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new() { A = a, R = r, G = g, B = b };
    }
}

namespace Microsoft.UI
{
    public static class Colors
    {
        public static Windows.UI.Color White => Windows.UI.Color.FromArgb(255, 255, 255, 255);
    }
}
