/*
 * Builds the MAUI app. It sets up a Serilog file logger under local app data, routes
 * Microsoft.Extensions.Logging to it, and maps BridgeWebView to the Windows BridgeWebViewHandler.
 * It also closes and flushes the logger when the process exits.
 */
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using SipClient.Platforms.Windows;
using SipClient.WebViewBridge;

namespace SipClient;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();

        // Configure Serilog for file logging
        // 日志按天滚动写入 {AppData}/SipClient/logs/app-yyyyMMdd.log，最多保留 7 天
        var logFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SipClient",
            "logs");
        // If the directory cannot be created, start-up goes on; the file sink below is still
        // configured with the same path.
        try
        {
            if (!Directory.Exists(logFolder))
            {
                Directory.CreateDirectory(logFolder);
            }
        }
        catch (Exception)
        {
            // 创建日志目录失败不影响应用启动，继续使用默认记录器
        }
        // With daily rolling, Serilog puts the date between "app-" and ".log". Files that roll on
        // size within a day get an extra numeric suffix.
        var logFilePathDaily = Path.Combine(logFolder, "app-.log");

        // Events from the app are kept at Debug and above, while Microsoft and System sources are
        // raised to Warning to cut framework noise.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("System", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .Enrich.WithProperty("Application", "SipClient")
            .WriteTo.File(
                path: logFilePathDaily,
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 10 * 1024 * 1024, // 单文件最大 10MB
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 7, // 保留最近 7 天
                flushToDiskInterval: TimeSpan.FromSeconds(1),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        Log.Information("=== Application Starting ===");
        Log.Information("Log file path: {LogFilePath}", logFilePathDaily);
        Log.Information("Log folder: {LogFolder}", logFolder);

        builder.Services.AddLogging(loggingBuilder =>
        {
            loggingBuilder.ClearProviders();
            // Clearing first leaves Serilog as the only provider. dispose: true lets the logging
            // provider dispose Log.Logger when the service provider is disposed.
            loggingBuilder.AddSerilog(Log.Logger, dispose: true);
        });

        builder
            .UseMauiApp<App>()
            .ConfigureMauiHandlers(handlers =>
            {
                // Without this mapping, BridgeWebView would get the default WebView handler and
                // never receive web messages.
                handlers.AddHandler(typeof(BridgeWebView), typeof(BridgeWebViewHandler));
            });

        var app = builder.Build();

        AppDomain.CurrentDomain.ProcessExit += (s, e) =>
        {
            Log.Information("=== Application Exiting ===");
            // Flushing on exit writes events still buffered between the one-second disk flushes.
            Log.CloseAndFlush();
        };

        return app;
    }
}
