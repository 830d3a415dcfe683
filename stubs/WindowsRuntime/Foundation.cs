// Stand-in for the Windows Runtime's Windows.Foundation async operations and actions, and the AsTask
// bridge of System.Runtime.WindowsRuntime, with only what MDMHelper calls. An operation runs its work
// on the thread pool and calls Completed once, after the starting call has returned, with Completed or
// Error.
using System;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started = 0,
        Completed = 1,
        Canceled = 2,
        Error = 3,
    }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }

        TResult GetResults();
    }

    public delegate void AsyncActionCompletedHandler(IAsyncAction asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncAction
    {
        AsyncActionCompletedHandler Completed { get; set; }

        void GetResults();
    }

    /// <summary>An operation with no result.</summary>
    internal sealed class AsyncAction : IAsyncAction
    {
        private readonly AsyncOperation<object> _operation;
        private AsyncActionCompletedHandler _completed;

        public AsyncAction(Action work)
        {
            _operation = new AsyncOperation<object>(() => { work(); return null; });
        }

        public AsyncActionCompletedHandler Completed
        {
            get { return _completed; }
            set
            {
                _operation.Completed = (asyncInfo, asyncStatus) => value(this, asyncStatus);
                _completed = value;
            }
        }

        public void GetResults() => _operation.GetResults();
    }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly object _sync = new object();
        private AsyncOperationCompletedHandler<TResult> _completed;
        private AsyncStatus _status = AsyncStatus.Started;
        private TResult _result;
        private Exception _error;

        public AsyncOperation(Func<TResult> work)
        {
            Task.Run(() =>
            {
                var status = AsyncStatus.Completed;
                try
                {
                    _result = work();
                }
                catch (Exception ex)
                {
                    _error = ex;
                    status = AsyncStatus.Error;
                }
                Finish(status);
            });
        }

        /// <summary>
        /// Set once. Set after the operation has ended, it is called at once (on the thread pool).
        /// </summary>
        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get { return _completed; }
            set
            {
                lock (_sync)
                {
                    if (_completed != null) throw new InvalidOperationException("Completed is already set.");
                    _completed = value;
                    if (_status == AsyncStatus.Started) return;
                }
                Task.Run(() => value(this, _status));
            }
        }

        public TResult GetResults()
        {
            if (_status == AsyncStatus.Error) throw _error;
            if (_status != AsyncStatus.Completed) throw new InvalidOperationException("The operation has not completed.");
            return _result;
        }

        private void Finish(AsyncStatus status)
        {
            AsyncOperationCompletedHandler<TResult> handler;
            lock (_sync)
            {
                _status = status;
                handler = _completed;
            }
            handler?.Invoke(this, status);
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>A task that ends as the action does: with its error when it ends with Error.</summary>
        public static Task AsTask(this global::Windows.Foundation.IAsyncAction source)
        {
            var task = new TaskCompletionSource<bool>();
            source.Completed = (asyncInfo, asyncStatus) =>
            {
                try
                {
                    asyncInfo.GetResults();
                    task.SetResult(true);
                }
                catch (Exception ex)
                {
                    task.SetException(ex);
                }
            };
            return task.Task;
        }
    }
}
