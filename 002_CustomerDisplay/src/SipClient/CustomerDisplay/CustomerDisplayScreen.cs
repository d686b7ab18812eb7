namespace SipClient.CustomerDisplay;

/// <summary>副屏服务看到的单块显示器描述。</summary>
public sealed class CustomerDisplayScreen
{
    public string Id { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public int Width { get; init; }

    public int Height { get; init; }

    public bool IsPrimary { get; init; }

    public string Describe()
    {
        var resolution = $"{Width}×{Height}";
        var suffix = IsPrimary ? " · 主屏" : string.Empty;
        return string.IsNullOrWhiteSpace(Name)
            ? resolution + suffix
            : $"{Name} ({resolution}){suffix}";
    }
}
