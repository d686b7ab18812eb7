/*
 * Treats each slideshow handle as a file path. Blank handles and any exception from creating the
 * source both yield null, and the failure is logged, so callers get an image or null.
 */
using Microsoft.Maui.Controls;

namespace SipClient.CustomerDisplay;

/// <summary>默认图源：把句柄当作文件路径交给 <see cref="ImageSource.FromFile"/>。</summary>
internal sealed class FileSlideshowImageSource : ISlideshowImageSource
{
    public ImageSource? Resolve(string handle)
    {
        if (string.IsNullOrWhiteSpace(handle))
        {
            return null;
        }
        try
        {
            return ImageSource.FromFile(handle);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[CustomerDisplay] 解析图片句柄失败：{Handle}", handle);
            return null;
        }
    }
}
