// Stand-in for WinRT's Windows.Foundation async types and their .NET projection (AsTask, await), not the product:
// an IAsyncAction / IAsyncOperation here wraps the Task doing the work.
using System.Runtime.CompilerServices;
using Windows.Foundation;

namespace Windows.Foundation
{
    public interface IAsyncAction
    {
        internal Task Task { get; }
    }

    public interface IAsyncOperation<TResult>
    {
        internal Task<TResult> Task { get; }
    }

    internal sealed class AsyncAction(Task task) : IAsyncAction
    {
        Task IAsyncAction.Task => task;
    }

    internal sealed class AsyncOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
    {
        Task<TResult> IAsyncOperation<TResult>.Task => task;
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken = default) =>
            source.Task.WaitAsync(cancellationToken);

        public static TaskAwaiter GetAwaiter(this IAsyncAction source) => source.Task.GetAwaiter();

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.Task.GetAwaiter();
    }
}
