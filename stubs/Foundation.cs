// Stand-in for the Windows Runtime's Windows.Foundation types that the Bluetooth stand-in's
// signatures need; the real ones exist only on Windows (see README).
using System.Runtime.CompilerServices;

namespace Windows.Foundation;

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

public interface IAsyncOperation<TResult>
{
    Task<TResult> AsTask(CancellationToken cancellationToken = default);

    TaskAwaiter<TResult> GetAwaiter();
}

public interface IAsyncAction
{
    Task AsTask(CancellationToken cancellationToken = default);

    TaskAwaiter GetAwaiter();
}

/// <summary>Runs the work on the thread pool at once; AsTask(ct) stops waiting when ct fires.</summary>
internal sealed class AsyncOperation<TResult>(Func<TResult> work) : IAsyncOperation<TResult>, IAsyncAction
{
    private readonly Task<TResult> _task = Task.Run(work);

    public Task<TResult> AsTask(CancellationToken cancellationToken = default) =>
        _task.ContinueWith(t => t, cancellationToken, TaskContinuationOptions.ExecuteSynchronously,
                           TaskScheduler.Default).Unwrap();

    public TaskAwaiter<TResult> GetAwaiter() => _task.GetAwaiter();

    Task IAsyncAction.AsTask(CancellationToken cancellationToken) => AsTask(cancellationToken);

    TaskAwaiter IAsyncAction.GetAwaiter() => ((Task)_task).GetAwaiter();
}
