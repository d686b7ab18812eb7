/*
 * Drives the welcome and slideshow layers of the customer display. ShowSlideshow resets both
 * images, puts the first resolvable image up without animation, and then starts a dispatcher timer
 * whose ticks call Advance to cross-fade in the next one. ShowWelcome and Stop tear the timer
 * down. _index, _frontIsA and _slideshow are shared across these paths, and any path that finds no
 * displayable image falls back to the welcome layer.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace SipClient.CustomerDisplay;

/// <summary>
/// 顾客屏的两种内建样式：
/// <list type="bullet">
/// <item><description><b>欢迎</b>：欢迎语 + 门店名 + 收银提示。</description></item>
/// <item><description><b>轮播</b>：图片幻灯片，按设定的间隔翻页。</description></item>
/// </list>
///
/// <para><b>为什么是两层交叉淡入。</b>单缓冲下切图片就是硬切；这里用两个 <c>Image</c> 叠着：
/// 一个当前显示（Opacity 1），一个是下一张（先塞图，再淡入、再把旧的淡出）。</para>
/// </summary>
public partial class SlideshowView : ContentView
{
    private const uint FadeMilliseconds = 500;

    private readonly ISlideshowImageSource _imageSource;

    private IReadOnlyList<string> _images = Array.Empty<string>();
    private IDispatcherTimer? _timer;
    /// <summary>
    /// Points at the next handle to try, not at the one on screen. Advance moves it past every
    /// handle it tries, wrapping to 0.
    /// </summary>
    private int _index;
    /// <summary>
    /// True while imageA is the visible front layer; the animated path flips it on every layer
    /// swap.
    /// </summary>
    private bool _frontIsA = true;
    /// <summary>
    /// Guards OnTick: once cleared, a pending tick stops the timer instead of advancing.
    /// </summary>
    private bool _slideshow;

    public SlideshowView() : this(new FileSlideshowImageSource())
    {
    }

    public SlideshowView(ISlideshowImageSource imageSource)
    {
        InitializeComponent();
        _imageSource = imageSource;
        IsVisible = false;
    }

    /// <param name="shopName">不传则沿用上一次的文案。</param>
    public void ShowWelcome(string? shopName)
    {
        StopTimer();
        _slideshow = false;
        // A blank name keeps whatever the label already shows. The slideshow fallbacks rely on
        // this by passing the label's own text back in.
        if (!string.IsNullOrWhiteSpace(shopName))
        {
            welcomeShopLabel.Text = shopName.Trim();
        }
        slideshowLayer.IsVisible = false;
        welcomeLayer.IsVisible = true;
        IsVisible = true;
    }

    /// <summary>
    /// 轮播。<paramref name="handles"/> 经 <see cref="ISlideshowImageSource"/> 解析；
    /// 解析后一张都没有就退回欢迎页。
    /// </summary>
    public void ShowSlideshow(IReadOnlyList<string> handles, int intervalSeconds)
    {
        if (handles == null || handles.Count == 0)
        {
            ShowWelcome(welcomeShopLabel.Text);
            return;
        }

        _images = handles;
        _index = 0;
        _frontIsA = true;
        _slideshow = true;
        imageA.Source = null;
        imageB.Source = null;
        imageA.Opacity = 1;
        imageB.Opacity = 0;
        welcomeLayer.IsVisible = false;
        slideshowLayer.IsVisible = true;
        IsVisible = true;

        if (!Advance(animate: false))
        {
            // 没有一张能解析出来 → 退回欢迎页保证顾客屏有内容。
            Serilog.Log.Warning("[CustomerDisplay] 幻灯片里没有一张可显示的图片，退回欢迎页");
            ShowWelcome(welcomeShopLabel.Text);
            return;
        }

        // The interval is clamped to 3..60 seconds, so 1 becomes 3 and 120 becomes 60.
        StartTimer(Math.Clamp(intervalSeconds, 3, 60));
    }

    /// <summary>停止轮播并隐藏视图。</summary>
    public void Stop()
    {
        _slideshow = false;
        StopTimer();
        IsVisible = false;
    }

    private void StartTimer(int intervalSeconds)
    {
        StopTimer();
        // 拿不到 Dispatcher 就不挂轮播——停在首帧总比崩掉强。
        var dispatcher = Dispatcher ?? Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            Serilog.Log.Warning("[CustomerDisplay] 拿不到 Dispatcher，幻灯片停在首帧");
            return;
        }
        _timer = dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(intervalSeconds);
        _timer.Tick += OnTick;
        _timer.Start();
    }

    private void StopTimer()
    {
        if (_timer == null)
        {
            return;
        }
        // Unsubscribing before dropping the reference keeps a stopped timer from still calling
        // OnTick.
        _timer.Tick -= OnTick;
        _timer.Stop();
        _timer = null;
    }

    private void OnTick(object? sender, EventArgs e)
    {
        if (!_slideshow || _images.Count == 0)
        {
            StopTimer();
            return;
        }
        if (_images.Count == 1)
        {
            // 只有一张时不翻页，省得 CPU 一直在交叉淡入同一张图。
            return;
        }
        if (!Advance(animate: true))
        {
            // 多张却一张都显示不出来——不兜底就是幻灯片直接消失。
            Serilog.Log.Warning("[CustomerDisplay] 幻灯片没有一张可显示的图片，退回欢迎页");
            ShowWelcome(welcomeShopLabel.Text);
        }
    }

    /// <summary>把后台那个 Image 换成下一张并淡入前台。返回 false：拿不到任何一张可显示的图。</summary>
    private bool Advance(bool animate)
    {
        ImageSource? next = null;
        // Tries at most one full lap of the list, starting at _index. With three handles where
        // only the third is readable, it tries handles 0, 1 and 2, resolves the last, and leaves
        // _index at 0.
        for (int attempts = 0; attempts < _images.Count && next == null; attempts++)
        {
            var handle = _images[_index];
            _index = (_index + 1) % _images.Count;
            next = _imageSource.Resolve(handle);
            if (next == null)
            {
                Serilog.Log.Warning("[CustomerDisplay] 跳过无法显示的图片：{Handle}", handle);
            }
        }
        if (next == null)
        {
            return false;
        }
        if (!animate)
        {
            // The first frame goes straight onto imageA at full opacity with imageB cleared, which
            // matches _frontIsA being true.
            imageA.Source = next;
            imageA.Opacity = 1;
            imageB.Source = null;
            imageB.Opacity = 0;
            _frontIsA = true;
            return true;
        }

        // 后台层先塞好图再淡入：如果反过来（先淡出再塞图），切换点会闪一帧上一张图的缓冲。
        var incoming = _frontIsA ? imageB : imageA;
        var outgoing = _frontIsA ? imageA : imageB;
        _frontIsA = !_frontIsA;
        incoming.Source = next;
        incoming.Opacity = 0;
        // The fade is not awaited, so Advance returns while the animation runs. The next tick is
        // at least 3 seconds away, well after the 500 ms fade ends.
        _ = CrossFadeAsync(incoming, outgoing);
        return true;
    }

    private static async Task CrossFadeAsync(Image incoming, Image outgoing)
    {
        try
        {
            await Task.WhenAll(
                incoming.FadeToAsync(1, FadeMilliseconds, Easing.CubicOut),
                outgoing.FadeToAsync(0, FadeMilliseconds, Easing.CubicOut));
        }
        catch (Exception ex)
        {
            // 淡入失败不影响图片已经换好这一事实。
            Serilog.Log.Debug(ex, "[CustomerDisplay] 幻灯片交叉淡入失败");
        }
    }
}
