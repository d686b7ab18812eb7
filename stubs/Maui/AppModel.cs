// Stand-in for MAUI Essentials' AppInfo, Launcher and DeviceDisplay on the console host.
using System.Reflection;

namespace Microsoft.Maui.ApplicationModel
{
    public interface IAppInfo
    {
        string VersionString { get; }
    }

    /// <summary>The app's version: the entry assembly's informational version (the app's Version property).</summary>
    public static class AppInfo
    {
        public static IAppInfo Current { get; } = new EntryAppInfo();

        sealed class EntryAppInfo : IAppInfo
        {
            public string VersionString =>
                ((Microsoft.Maui.Controls.Application.Current?.GetType().Assembly ?? Assembly.GetEntryAssembly())?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "")
                .Split('+')[0];
        }
    }

    public interface ILauncher
    {
        Task<bool> OpenAsync(string uri);
    }

    /// <summary>No desktop browser here: the URL is printed as <c>open: URL</c>.</summary>
    public static class Launcher
    {
        public static ILauncher Default { get; } = new ConsoleLauncher();

        sealed class ConsoleLauncher : ILauncher
        {
            public Task<bool> OpenAsync(string uri)
            {
                Console.WriteLine("open: " + uri);
                // Always true and nothing opens, unlike MAUI, which hands the URI to the system.
                return Task.FromResult(true);
            }
        }
    }
}

namespace Microsoft.Maui.Devices
{
    public static class DeviceDisplay
    {
        /// <summary>Kept as asked; the console host's <c>screen</c> says "(screen kept on)".</summary>
        public static bool KeepScreenOn { get; set; }
    }
}
