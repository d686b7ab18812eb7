// Stand-in for the Windows App SDK's Microsoft.UI.Windowing.DisplayArea: the displays come from $MAUI_DISPLAYS
// ("1920x1080,1280x800": side by side from left to right, the first is primary; unset = one 1920x1080 display).
namespace Windows.Graphics
{
    public struct RectInt32
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public RectInt32(int x, int y, int width, int height) => (X, Y, Width, Height) = (x, y, width, height);
    }
}

namespace Microsoft.UI
{
    public struct DisplayId
    {
        public ulong Value;

        public DisplayId(ulong value) => Value = value;
    }
}

namespace Microsoft.UI.Windowing
{
    public sealed class DisplayArea
    {
        private DisplayArea(ulong id, Windows.Graphics.RectInt32 bounds)
        {
            DisplayId = new DisplayId(id);
            // Ids here are 1, 2, 3 in list order, and only id 1 is primary; Windows assigns its
            // own DisplayId values.
            IsPrimary = id == 1;
            OuterBounds = bounds;
        }

        public DisplayId DisplayId { get; }
        public bool IsPrimary { get; }
        public Windows.Graphics.RectInt32 OuterBounds { get; }

        public static IReadOnlyList<DisplayArea> FindAll()
        {
            var spec = Environment.GetEnvironmentVariable("MAUI_DISPLAYS");
            var list = new List<DisplayArea>();
            var x = 0;
            foreach (var size in (string.IsNullOrWhiteSpace(spec) ? "1920x1080" : spec)
                         .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var wh = size.Split('x', 'X');
                int w = int.Parse(wh[0]), h = int.Parse(wh[1]);
                list.Add(new DisplayArea((ulong)list.Count + 1, new Windows.Graphics.RectInt32(x, 0, w, h)));
                x += w;
            }
            return list;
        }
    }
}
