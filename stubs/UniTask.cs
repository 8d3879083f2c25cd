// Stand-in for UniTask (Cysharp.Threading.Tasks), which no registry here serves: a UniTask<T> wraps a Task<T>.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks {
    public static class UniTask {
        /// <summary>
        /// Returns a Task in this stub, unlike UniTask, whose Delay returns a UniTask.
        /// </summary>
        public static Task Delay(int millisecondsDelay) => Task.Delay(millisecondsDelay);
        /// <summary>
        /// Wraps a completed Task, where UniTask holds the value without allocating a Task.
        /// </summary>
        public static UniTask<T> FromResult<T>(T value) => new(Task.FromResult(value));
    }

    [AsyncMethodBuilder(typeof(UniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>(Task<T> task) {
        public Task<T> AsTask() => task;
        public TaskAwaiter<T> GetAwaiter() => task.GetAwaiter();
    }

    public struct UniTaskMethodBuilder<T> {
        AsyncTaskMethodBuilder<T> _builder;

        public static UniTaskMethodBuilder<T> Create() => new() { _builder = AsyncTaskMethodBuilder<T>.Create() };
        public UniTask<T> Task => new(_builder.Task);
        public void Start<TMachine>(ref TMachine machine) where TMachine : IAsyncStateMachine => _builder.Start(ref machine);
        public void SetStateMachine(IAsyncStateMachine machine) => _builder.SetStateMachine(machine);
        public void SetResult(T result) => _builder.SetResult(result);
        public void SetException(Exception exception) => _builder.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TMachine>(ref TAwaiter awaiter, ref TMachine machine)
            where TAwaiter : INotifyCompletion where TMachine : IAsyncStateMachine => _builder.AwaitOnCompleted(ref awaiter, ref machine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TMachine>(ref TAwaiter awaiter, ref TMachine machine)
            where TAwaiter : ICriticalNotifyCompletion where TMachine : IAsyncStateMachine => _builder.AwaitUnsafeOnCompleted(ref awaiter, ref machine);
    }
}
