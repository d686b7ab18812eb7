// Stand-in for .NET MAUI Essentials (Preferences, FileSystem, MainThread, Permissions), not the product:
// only the members DeviceLib and SipClient call (SipClient: FileSystem, Preferences, MainThread). The MAUI host part
// of this stand-in comes with SipClient.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Maui.Storage
{
    /// <summary>The app's data folder: $MAUI_APPDATA, else LocalApplicationData/&lt;entry assembly name&gt;.</summary>
    public static class FileSystem
    {
        public static string AppDataDirectory
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("MAUI_APPDATA");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        Assembly.GetEntryAssembly()?.GetName().Name ?? "app");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }

    public interface IPreferences
    {
        T Get<T>(string key, T defaultValue);
        void Set<T>(string key, T value);
    }

    /// <summary>Preferences kept as one JSON object in FileSystem.AppDataDirectory/preferences.json.</summary>
    public static class Preferences
    {
        public static IPreferences Default { get; } = new JsonFilePreferences();

        private sealed class JsonFilePreferences : IPreferences
        {
            private static readonly object Gate = new();
            private static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "preferences.json");

            private static JsonObject Load() =>
                File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? [] : [];

            /// <summary>
            /// Any type that System.Text.Json can read comes back from this, whereas MAUI
            /// Preferences accepts only a fixed set of simple types and throws
            /// NotSupportedException for others.
            /// </summary>
            public T Get<T>(string key, T defaultValue)
            {
                lock (Gate)
                {
                    var node = Load()[key];
                    return node is null ? defaultValue : node.Deserialize<T>() ?? defaultValue;
                }
            }

            public void Set<T>(string key, T value)
            {
                lock (Gate)
                {
                    var all = Load();
                    all[key] = JsonSerializer.SerializeToNode(value);
                    File.WriteAllText(FilePath, all.ToJsonString());
                }
            }
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class MainThread
    {
        /// <summary>The console host's UI thread (Dispatching.cs) while an app runs; none = no UI thread, run inline.</summary>
        internal static SynchronizationContext? Context => Microsoft.Maui.Dispatching.UiThread.Running;

        /// <summary>
        /// With no host UI thread running, every thread counts as the main thread and work runs
        /// inline, where MAUI would still marshal it to its UI thread.
        /// </summary>
        public static bool IsMainThread => Context is null || SynchronizationContext.Current == Context;

        public static Task InvokeOnMainThreadAsync(Func<Task> func)
        {
            if (IsMainThread) return func();
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Context!.Post(async _ =>
            {
                try { await func(); done.SetResult(); }
                catch (Exception ex) { done.SetException(ex); }
            }, null);
            return done.Task;
        }

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (Context is { } context)
                context.Post(_ => action(), null);
            else
                action();
        }
    }

    /// <summary>
    /// Only two members; MAUI's enum also has Denied, Disabled, Restricted and Limited.
    /// </summary>
    public enum PermissionStatus
    {
        Unknown,
        Granted
    }

    /// <summary>A desktop grants what is asked: no runtime permission prompts.</summary>
    public static class Permissions
    {
        public abstract class BasePermission
        {
        }

        public class Bluetooth : BasePermission
        {
        }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() =>
            Task.FromResult(PermissionStatus.Granted);

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() =>
            Task.FromResult(PermissionStatus.Granted);
    }
}
