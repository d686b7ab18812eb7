/*
 * Exposes customer display settings as properties backed by MAUI Preferences under keys prefixed
 * sip.customerDisplay., each with a default. Read failures are logged and return the default;
 * write failures are logged and ignored. A debug override, detected once in the constructor from
 * an environment variable or a flag file, is OR-ed into EffectiveEnabled and
 * EffectiveForceSecondary without touching the stored values.
 */
using Microsoft.Maui.Storage;
using Serilog;

namespace SipClient.CustomerDisplay;

public sealed class CustomerDisplayOptions
{
    public const string DisplayAuto = "auto";
    public const string DisplayNone = "none";

    private const string Prefix = "sip.customerDisplay.";

    private const string DebugEnvVarName = "SIPCLIENT_CUSTOMER_DISPLAY";

    private const string DebugFlagFileName = "enable-customer-display.flag";

    /// <summary>
    /// This value is fixed for the lifetime of the instance; a change to the variable or the flag
    /// file only takes effect in a new CustomerDisplayOptions.
    /// </summary>
    private readonly bool _debugForceEnabled;

    public CustomerDisplayOptions()
    {
        _debugForceEnabled = DetectDebugForceEnabled();
    }

    public bool Enabled
    {
        get => GetBool(Prefix + "enabled", false);
        set => Set(Prefix + "enabled", value);
    }

    public bool DebugForceEnabled => _debugForceEnabled;

    /// <summary>
    /// Either the stored setting or the debug override turns the display on; the override can never
    /// turn it off.
    /// </summary>
    public bool EffectiveEnabled => Enabled || _debugForceEnabled;

    public bool EffectiveForceSecondary => ForceSecondary || _debugForceEnabled;

    /// <summary>auto 为自动选择；none 表示禁用；其他值为屏幕 Id。</summary>
    public string DisplayId
    {
        get => GetString(Prefix + "displayId", DisplayAuto);
        set => Set(Prefix + "displayId", value);
    }

    public int IdleDelaySeconds
    {
        // Defaults to 15 seconds when unset; the value is not range-checked, so zero or negative
        // numbers are returned as stored.
        get => GetInt(Prefix + "idleDelaySeconds", 15);
        set => Set(Prefix + "idleDelaySeconds", value);
    }

    public int ThanksSeconds
    {
        get => GetInt(Prefix + "thanksSeconds", 8);
        set => Set(Prefix + "thanksSeconds", value);
    }

    public bool SlideshowEnabled
    {
        get => GetBool(Prefix + "slideshow.enabled", true);
        set => Set(Prefix + "slideshow.enabled", value);
    }

    public string SlideshowFolder
    {
        get => GetString(Prefix + "slideshow.folder", string.Empty);
        set => Set(Prefix + "slideshow.folder", value);
    }

    public int SlideshowIntervalSeconds
    {
        get => GetInt(Prefix + "slideshow.intervalSeconds", 8);
        set => Set(Prefix + "slideshow.intervalSeconds", value);
    }

    public bool SlideshowShuffle
    {
        get => GetBool(Prefix + "slideshow.shuffle", false);
        set => Set(Prefix + "slideshow.shuffle", value);
    }

    public bool ShowMember
    {
        get => GetBool(Prefix + "showMember", true);
        set => Set(Prefix + "showMember", value);
    }

    public bool ForceSecondary
    {
        get => GetBool(Prefix + "forceSecondary", false);
        set => Set(Prefix + "forceSecondary", value);
    }

    /// <summary>
    /// True only for "none" after trimming, in any letter case, for example " None "; "auto" and
    /// screen ids leave the display enabled.
    /// </summary>
    public bool IsDisplayDisabled =>
        string.Equals(DisplayId?.Trim(), DisplayNone, StringComparison.OrdinalIgnoreCase);

    private static bool DetectDebugForceEnabled()
    {
        try
        {
            var envValue = Environment.GetEnvironmentVariable(DebugEnvVarName);
            if (!string.IsNullOrWhiteSpace(envValue))
            {
                var trimmed = envValue.Trim();
                // Only "1" or "true" in any case counts; any other non-blank value falls through
                // to the flag-file check.
                if (trimmed == "1" || trimmed.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Warning(
                        "[CustomerDisplay] 检测到环境变量 {Name}，强制开启副屏（调试用）",
                        DebugEnvVarName);
                    return true;
                }
            }

            // The flag file is only checked for existence under LocalApplicationData\SipClient;
            // its content is not read.
            var flagDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SipClient");
            var flagPath = Path.Combine(flagDir, DebugFlagFileName);
            if (File.Exists(flagPath))
            {
                Log.Warning("[CustomerDisplay] 检测到调试开关文件 {Path}，强制开启副屏（排查完请删除）", flagPath);
                return true;
            }
        }
        catch (Exception ex)
        {
            // A failure in either probe leaves the override off rather than stopping construction.
            Log.Warning(ex, "[CustomerDisplay] 探测副屏调试开关失败，按未开启处理");
        }

        return false;
    }

    private static bool GetBool(string key, bool fallback)
    {
        try
        {
            // Any exception from the store returns the fallback, so the getters never throw.
            return Preferences.Default.Get(key, fallback);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[CustomerDisplay] 读取设置 {Key} 失败，用默认值 {Fallback}", key, fallback);
            return fallback;
        }
    }

    private static int GetInt(string key, int fallback)
    {
        try
        {
            return Preferences.Default.Get(key, fallback);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[CustomerDisplay] 读取设置 {Key} 失败，用默认值 {Fallback}", key, fallback);
            return fallback;
        }
    }

    private static string GetString(string key, string fallback)
    {
        try
        {
            return Preferences.Default.Get(key, fallback);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[CustomerDisplay] 读取设置 {Key} 失败，用默认值", key);
            return fallback;
        }
    }

    /// <summary>
    /// All setters share this method; a failed write is only logged, so a setter never throws.
    /// </summary>
    private static void Set<T>(string key, T value)
    {
        try
        {
            Preferences.Default.Set(key, value);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[CustomerDisplay] 写入设置 {Key} 失败", key);
        }
    }
}
