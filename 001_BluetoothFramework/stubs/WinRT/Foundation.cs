// Stand-in for Windows.Foundation's asynchronous operations and event handler (see StandIn.cs).
namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Canceled = 2,
        Completed = 1,
        Error = 3,
        Started = 0
    }

    public delegate void AsyncActionCompletedHandler(IAsyncAction asyncInfo, AsyncStatus asyncStatus);

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>Completed runs once the action ends, at once if it already has.</summary>
    public interface IAsyncAction
    {
        AsyncActionCompletedHandler Completed { get; set; }

        void GetResults();
    }

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }

        TResult GetResults();
    }
}
