using Microsoft.Maui.Controls;

namespace SipClient.CustomerDisplay;

/// <summary>
/// 把图片句柄解析成可显示的 <see cref="ImageSource"/>。
/// </summary>
public interface ISlideshowImageSource
{
    /// <returns>解析得到就返回图源；句柄为空或解析失败则 null。</returns>
    ImageSource? Resolve(string handle);
}
