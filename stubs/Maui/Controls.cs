// Stand-in for MAUI's Microsoft.Maui.Controls elements on the console host: the element tree the app builds and
// changes (visibility, text, sources), kept in memory; nothing is drawn. `screen` in ConsoleHost.cs prints it.
using Microsoft.Maui.Dispatching;

namespace Microsoft.Maui
{
    public interface IActivationState { }

    /// <summary>Joins a virtual element to its platform object (WinUI window, WebView2).</summary>
    public interface IElementHandler
    {
        object? PlatformView { get; }
    }
}

namespace Microsoft.Maui.Controls
{
    /// <summary>
    /// This base class holds no bindable properties and raises no PropertyChanged, so the
    /// properties of the elements below are plain auto-properties, unlike MAUI's bindable ones.
    /// </summary>
    public abstract class BindableObject
    {
        /// <summary>The dispatcher of the thread that created the object (the UI thread), as in MAUI.</summary>
        public IDispatcher? Dispatcher { get; } = Microsoft.Maui.Dispatching.Dispatcher.GetForCurrentThread();
    }

    public abstract class Element : BindableObject
    {
        public Element? Parent { get; internal set; }
        /// <summary>The x:Name the XAML gave it.</summary>
        public string? StyleId { get; set; }
        public IElementHandler? Handler { get; internal set; }

        internal virtual IEnumerable<Element> Kids() => [];

        internal T? Adopt<T>(T? child) where T : Element
        {
            if (child != null) child.Parent = this;
            return child;
        }
    }

    public abstract class VisualElement : Element
    {
        public bool IsVisible { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        public double Opacity { get; set; } = 1;

        /// <summary>Nothing is drawn: the opacity is set when the animation's time is up.</summary>
        public async Task<bool> FadeToAsync(double opacity, uint length = 250, Easing? easing = null)
        {
            await Task.Delay((int)length);
            Opacity = opacity;
            return true;
        }
    }

    public sealed class Easing
    {
        /// <summary>
        /// Carries no curve, unlike MAUI's Easing, which maps time to progress.
        /// </summary>
        public static readonly Easing CubicOut = new();
    }

    public abstract class View : VisualElement { }

    public abstract class Layout : View
    {
        /// <summary>
        /// Adding through Children itself skips Adopt and leaves the child's Parent unset, whereas
        /// MAUI sets the parent however a child is added.
        /// </summary>
        public IList<View> Children { get; } = new List<View>();
        public void Add(View child) => Children.Add(Adopt(child)!);
        internal override IEnumerable<Element> Kids() => Children;
    }

    public class Grid : Layout { }
    public class VerticalStackLayout : Layout { }
    public class HorizontalStackLayout : Layout { }

    public class ContentView : View
    {
        View? _content;
        public View? Content { get => _content; set => _content = Adopt(value); }
        internal override IEnumerable<Element> Kids() => _content is null ? [] : [_content];
    }

    public class ScrollView : ContentView { }

    public class Label : View
    {
        public string? Text { get; set; }
    }

    public class Button : View
    {
        public string? Text { get; set; }
        public event EventHandler? Clicked;
        public void SendClicked() => Clicked?.Invoke(this, EventArgs.Empty);
    }

    public class Image : View
    {
        public ImageSource? Source { get; set; }
    }

    public abstract class ImageSource
    {
        public static ImageSource FromFile(string file) => new FileImageSource { File = file };
    }

    public sealed class FileImageSource : ImageSource
    {
        public string File { get; set; } = string.Empty;
        public override string ToString() => File;
    }

    public class Page : VisualElement
    {
        public string? Title { get; set; }
        protected virtual void OnDisappearing() { }
        internal void SendDisappearing() => OnDisappearing();
    }

    public class ContentPage : Page
    {
        View? _content;
        public View? Content { get => _content; set => _content = Adopt(value); }
        internal override IEnumerable<Element> Kids() => _content is null ? [] : [_content];
    }

    /// <summary>Shell shows its first ShellContent's page (the app has one, with no tab bar).</summary>
    public class Shell : Page
    {
        public IList<ShellContent> Items { get; } = new List<ShellContent>();
        public Page? CurrentPage => Items.Count == 0 ? null : Items[0].GetOrCreate(this);
        internal override IEnumerable<Element> Kids() => CurrentPage is { } p ? [p] : [];
    }

    public class ShellContent : Element
    {
        Page? _page;
        public string? Route { get; set; }
        public DataTemplate? ContentTemplate { get; set; }
        internal Page? GetOrCreate(Shell shell)
        {
            if (_page == null && ContentTemplate?.CreateContent() is Page p) { _page = p; p.Parent = shell; }
            return _page;
        }
    }

    public sealed class DataTemplate(Type type)
    {
        public Type Type { get; } = type;
        public object CreateContent() => Activator.CreateInstance(Type)!;
    }

    public class Window : Element
    {
        Page? _page;
        public Window(Page page) => Page = page;
        public Page? Page { get => _page; set => _page = Adopt(value); }
        public string? Title { get; set; }
        public double X { get; set; } = double.NaN;
        public double Y { get; set; } = double.NaN;
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        internal override IEnumerable<Element> Kids() => _page is null ? [] : [_page];

        /// <summary>Opens the platform window (WinUI), connects the handlers of the tree and shows the page.</summary>
        internal void Open()
        {
            var native = new Microsoft.UI.Xaml.Window { Title = Title ?? Page?.Title ?? string.Empty, Content = this };
            Handler = new PlatformHandler(native);
            Microsoft.Maui.Hosting.HandlerRegistry.Connect(this);
            native.Activate();
        }

        internal void Destroy()
        {
            (Page is Shell s ? s.CurrentPage : Page)?.SendDisappearing();
            (Handler?.PlatformView as Microsoft.UI.Xaml.Window)?.Close();
        }

        sealed record PlatformHandler(object? PlatformView) : IElementHandler;
    }

    public class Application : Element
    {
        readonly List<Window> _windows = new();

        public Application() => Current = this;

        public static Application? Current { get; internal set; }

        public IReadOnlyList<Window> Windows => _windows;

        protected virtual Window CreateWindow(IActivationState? activationState) =>
            throw new NotImplementedException("The app overrides CreateWindow.");

        internal void Launch() => OpenWindow(CreateWindow(null));

        public void OpenWindow(Window window)
        {
            window.Parent = this;
            _windows.Add(window);
            window.Open();
        }

        public void CloseWindow(Window window)
        {
            if (!_windows.Remove(window)) return;
            window.Destroy();
        }

        public void Quit() => Microsoft.UI.Xaml.Application.Current?.Exit();

        internal void CloseAll()
        {
            foreach (var w in _windows.ToArray()) CloseWindow(w);
        }
    }
}
