using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Tests.DeviceLib;

/// <summary>DeviceLib tests set the stand-ins' environment variables and share the BLE adapter: one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class DeviceLibEnv
{
    public const string Name = "DeviceLib env";

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNative(string name, string value, int overwrite);

    /// <summary>Sets a variable for managed code and for the native spooler stand-in (libc's environ).</summary>
    public static void Set(string name, string value)
    {
        Environment.SetEnvironmentVariable(name, value);
        SetNative(name, value, 1);
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "devicelib-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static async Task Until(Func<bool> done, int ms = 5000)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.ElapsedMilliseconds < ms)
            await Task.Delay(20);
    }

    public static byte[] Read(string file) => File.Exists(file) ? File.ReadAllBytes(file) : [];

    /// <summary>How many of this process's descriptors are open on the file (or on the device that a link names).</summary>
    public static int OpenHandles(string path)
    {
        var target = new FileInfo(path).ResolveLinkTarget(true)?.FullName ?? Path.GetFullPath(path);
        return Directory.GetFiles("/proc/self/fd").Count(fd =>
        {
            try { return new FileInfo(fd).LinkTarget == target; }
            catch (IOException) { return false; }
        });
    }
}

/// <summary>Keeps what a driver logs.</summary>
public sealed class ListLogger<T> : ILogger<T>
{
    public List<string> Lines { get; } = [];
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        lock (Lines) Lines.Add(formatter(state, exception));
    }
}
