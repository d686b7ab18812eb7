/*
 * Immutable description of one monitor, with an id, a name, the origin and size of its bounds, and
 * a primary flag, all fixed once by the constructor.
 */
namespace SipClient.CustomerDisplay;

/// <summary>
/// 一块显示器，记录它能否承载顾客屏所需的位置与尺寸。
/// </summary>
public sealed class CustomerDisplayScreen
{
    /// <summary>稳定 ID（多屏唯一）。</summary>
    public string Id { get; }
    public string Name { get; }
    public double X { get; }
    public double Y { get; }
    public double Width { get; }
    public double Height { get; }

    public bool IsPrimary { get; }

    public CustomerDisplayScreen(string id, string name, double x, double y,
        double width, double height, bool isPrimary)
    {
        Id = id;
        Name = name;
        X = x;
        Y = y;
        Width = width;
        Height = height;
        IsPrimary = isPrimary;
    }

    /// <summary>
    /// Builds a short diagnostic label from the flag and geometry; for example, a secondary 1920 by
    /// 1080 screen at (1920,0) reads 副 1920×1080@(1920,0).
    /// </summary>
    public string Describe() => $"{(IsPrimary ? "主" : "副")} {Width}×{Height}@({X},{Y})";
}
