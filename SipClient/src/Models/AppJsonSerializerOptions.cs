/*
 * Provides one shared JsonSerializerOptions built on first read, keeping property names as
 * declared and resolving types through AppJsonSerializerContext.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using com.maui.devices.models;

namespace SipClient.Models;

public class AppJsonSerializerOptions
{
    private static JsonSerializerOptions? _relaxedOptions;

    public static JsonSerializerOptions DefaultOptions
    {
        get
        {
            if (_relaxedOptions == null)
            {
                // 先配好再发布：并发首次读取时不会拿到尚未添加解析器的实例
                var options = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = null,
                    WriteIndented = false,
                    Encoder = JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All)
                };
                options.TypeInfoResolverChain.Add(AppJsonSerializerContext.Default);
                _relaxedOptions = options;
            }
            return _relaxedOptions;
        }
    }
}

/// <summary>
/// 传给 SipPrintService.PrintAsync 的打印载荷。
/// </summary>
public class PrintPayload
{
    public string data { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to an empty Printer, so printer is non-null unless it is set to null.
    /// </summary>
    public Printer printer { get; set; } = new Printer();

    public string? jobContent { get; set; }
}
