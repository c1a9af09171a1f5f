// Stand-in for Windows.Foundation (IAsyncInfo, IAsyncOperation<T>, AsyncStatus) from the Windows
// Runtime, and for the awaiter of System.Runtime.WindowsRuntime.dll
// (System.WindowsRuntimeSystemExtensions.GetAwaiter/AsTask). Only the members Galvatia uses.
// An operation runs on the thread pool; Status is Started until it ends.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public interface IAsyncInfo
    {
        AsyncStatus Status { get; }
        void Close();
    }

    public interface IAsyncOperation<TResult> : IAsyncInfo
    {
        TResult GetResults();
    }

    sealed class Operation<TResult> : IAsyncOperation<TResult>
    {
        readonly Task<TResult> task;
        bool closed;

        public Operation(Func<TResult> work) { task = Task.Run(work); }

        internal Task<TResult> Work { get { return task; } }

        public AsyncStatus Status
        {
            get
            {
                Open();
                switch (task.Status)
                {
                    case TaskStatus.RanToCompletion: return AsyncStatus.Completed;
                    case TaskStatus.Canceled: return AsyncStatus.Canceled;
                    case TaskStatus.Faulted: return AsyncStatus.Error;
                    default: return AsyncStatus.Started;
                }
            }
        }

        public TResult GetResults()
        {
            Open();
            if (!task.IsCompleted) throw new InvalidOperationException("A method was called at an unexpected time.");
            if (task.IsFaulted) ExceptionDispatchInfo.Capture(task.Exception.GetBaseException()).Throw();
            return task.Result; // a cancelled task throws here
        }

        public void Close() { closed = true; }

        void Open() { if (closed) throw new InvalidOperationException("A method was called at an unexpected time."); }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            if (source == null) throw new ArgumentNullException("source");
            var own = source as Operation<TResult>;
            // Operations created by this stub hand over their own task. Any other IAsyncOperation
            // is polled every 10 ms, whereas the library's AsTask waits on the operation's
            // Completed callback, which this interface does not declare.
            return own != null ? own.Work : Poll(source);
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        { return source.AsTask().GetAwaiter(); }

        static async Task<TResult> Poll<TResult>(IAsyncOperation<TResult> source)
        {
            while (source.Status == AsyncStatus.Started) await Task.Delay(10).ConfigureAwait(false);
            return source.GetResults();
        }
    }
}
