// Stand-in for MAUI's app hosting on Windows (MauiApp, MauiAppBuilder, MauiWinUIApplication) and WinUI's
// Microsoft.UI.Xaml.Application: Application.Start runs the console host (ConsoleHost.cs) whose UI thread creates the
// WinUI app, whose OnLaunched builds the MAUI app → the registered Application → CreateWindow → the window is opened.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui.Hosting
{
    public interface IMauiHandlersCollection
    {
        IMauiHandlersCollection AddHandler(Type virtualView, Type handler);
    }

    public sealed class MauiAppBuilder : IMauiHandlersCollection
    {
        readonly Dictionary<Type, Type> _handlers = new();

        public IServiceCollection Services { get; } = new ServiceCollection();

        public MauiAppBuilder UseMauiApp<TApp>() where TApp : Microsoft.Maui.Controls.Application
        {
            Services.AddSingleton<Microsoft.Maui.Controls.Application, TApp>();
            return this;
        }

        public MauiAppBuilder ConfigureMauiHandlers(Action<IMauiHandlersCollection> configure)
        {
            configure(this);
            return this;
        }

        IMauiHandlersCollection IMauiHandlersCollection.AddHandler(Type virtualView, Type handler)
        {
            _handlers[virtualView] = handler;
            return this;
        }

        public MauiApp Build()
        {
            // Handlers go into a static registry that each Build clears, unlike MAUI, where each
            // app's services hold them.
            HandlerRegistry.Registered.Clear();
            foreach (var (view, handler) in _handlers) HandlerRegistry.Registered[view] = handler;
            return new MauiApp(Services.BuildServiceProvider());
        }
    }

    public sealed class MauiApp(IServiceProvider services)
    {
        public IServiceProvider Services { get; } = services;
        public static MauiAppBuilder CreateBuilder() => new();
    }
}

namespace Microsoft.Maui
{
    public abstract class MauiWinUIApplication : Microsoft.UI.Xaml.Application
    {
        protected abstract MauiApp CreateMauiApp();

        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            var mauiApp = CreateMauiApp();
            mauiApp.Services.GetRequiredService<Microsoft.Maui.Controls.Application>().Launch();
        }
    }
}

namespace Microsoft.UI.Xaml
{
    public sealed class ApplicationInitializationCallbackParams { }

    public sealed class LaunchActivatedEventArgs { }

    public class Application
    {
        public Application() => Current = this;

        public static Application? Current { get; private set; }

        /// <summary>Runs the app on the calling thread (its UI thread) with the console host until Exit or stdin's end.</summary>
        public static void Start(Action<ApplicationInitializationCallbackParams> callback) => ConsoleHost.RunConsole(callback);

        protected virtual void OnLaunched(LaunchActivatedEventArgs args) { }

        internal void Launch() => OnLaunched(new LaunchActivatedEventArgs());

        public void Exit() => ConsoleHost.Running?.Exit();
    }
}
