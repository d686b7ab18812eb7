namespace SipClient.WinUI;

/// <summary>
/// Windows 平台入口：WinUI 应用，由它创建 MAUI 应用（Main 由 XAML 生成）。
/// </summary>
public partial class App : MauiWinUIApplication
{
    public App()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// The MAUI app for Windows is built by the shared MauiProgram.CreateMauiApp.
    /// </summary>
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
