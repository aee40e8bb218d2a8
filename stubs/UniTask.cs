// Stand-in of Cysharp UniTask over System.Threading.Tasks (not UniTask's code): the called members only.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Cysharp.Threading.Tasks
{
    public enum PlayerLoopTiming { Initialization, EarlyUpdate, FixedUpdate, PreUpdate, Update, PreLateUpdate, PostLateUpdate }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        internal readonly Task task;
        public UniTask(Task task) { this.task = task; }
        public TaskAwaiter GetAwaiter() => (task ?? Task.CompletedTask).GetAwaiter();

        public static SwitchToThreadPoolAwaitable SwitchToThreadPool() => default;
        public static SwitchToMainThreadAwaitable SwitchToMainThread(CancellationToken cancellationToken = default) => new SwitchToMainThreadAwaitable(cancellationToken);

        /// <summary>
        /// ignoreTimeScale and delayTiming are ignored here, so the wait is wall-clock time on a
        /// Task timer; UniTask's Delay counts scaled game time by default and resumes at the given
        /// player-loop timing.
        /// </summary>
        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
            => new UniTask(Task.Delay(delayTimeSpan, cancellationToken));

        public async UniTask<bool> SuppressCancellationThrow()
        {
            try
            {
                await this;
                return false;
            }
            catch (OperationCanceledException)
            {
                return true;
            }
        }

        public void Forget() => UniTaskVoid.Observe(task);
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        internal readonly Task<T> task;
        public UniTask(Task<T> task) { this.task = task; }
        /// <summary>
        /// A default UniTask&lt;T&gt; has no task, so this throws NullReferenceException here; in
        /// UniTask, default(UniTask&lt;T&gt;) counts as already completed with default(T).
        /// </summary>
        public TaskAwaiter<T> GetAwaiter() => task.GetAwaiter();
        public void Forget() => UniTaskVoid.Observe(task);
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        internal readonly Task task;
        public UniTaskVoid(Task task) { this.task = task; }
        public void Forget() => Observe(task);

        internal static void Observe(Task task)
        {
            task?.ContinueWith(t => Debug.LogException(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    public readonly struct SwitchToThreadPoolAwaitable
    {
        public Awaiter GetAwaiter() => default;

        public readonly struct Awaiter : INotifyCompletion
        {
            public bool IsCompleted => false;
            public void GetResult() { }
            public void OnCompleted(Action continuation) => ThreadPool.UnsafeQueueUserWorkItem(_ => continuation(), null);
        }
    }

    public readonly struct SwitchToMainThreadAwaitable
    {
        private readonly CancellationToken _token;
        public SwitchToMainThreadAwaitable(CancellationToken token) { _token = token; }
        public Awaiter GetAwaiter() => new Awaiter(_token);

        public readonly struct Awaiter : INotifyCompletion
        {
            private readonly CancellationToken _token;
            public Awaiter(CancellationToken token) { _token = token; }
            public bool IsCompleted => Thread.CurrentThread == Engine.MainThread;
            public void GetResult() => _token.ThrowIfCancellationRequested();
            public void OnCompleted(Action continuation) => Engine.Context.Post(_ => continuation(), null);
        }
    }

    public static class UnityAsyncExtensions
    {
        /// <summary>
        /// The request is returned whatever its outcome; UniTask's own await throws
        /// UnityWebRequestException when the request ends in a connection, protocol or
        /// data-processing error.
        /// </summary>
        public static TaskAwaiter<UnityWebRequest> GetAwaiter(this UnityWebRequestAsyncOperation operation)
            => operation.task.ContinueWith(_ => operation.webRequest, TaskScheduler.Default).GetAwaiter();
    }

    public struct AsyncUniTaskMethodBuilder
    {
        private AsyncTaskMethodBuilder _builder;
        public static AsyncUniTaskMethodBuilder Create() => new AsyncUniTaskMethodBuilder { _builder = AsyncTaskMethodBuilder.Create() };
        public UniTask Task => new UniTask(_builder.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => _builder.SetStateMachine(stateMachine);
        public void SetResult() => _builder.SetResult();
        public void SetException(Exception exception) => _builder.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        private AsyncTaskMethodBuilder<T> _builder;
        public static AsyncUniTaskMethodBuilder<T> Create() => new AsyncUniTaskMethodBuilder<T> { _builder = AsyncTaskMethodBuilder<T>.Create() };
        public UniTask<T> Task => new UniTask<T>(_builder.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => _builder.SetStateMachine(stateMachine);
        public void SetResult(T result) => _builder.SetResult(result);
        public void SetException(Exception exception) => _builder.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskVoidMethodBuilder
    {
        private AsyncTaskMethodBuilder _builder;
        public static AsyncUniTaskVoidMethodBuilder Create() => new AsyncUniTaskVoidMethodBuilder { _builder = AsyncTaskMethodBuilder.Create() };
        public UniTaskVoid Task => new UniTaskVoid(_builder.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => _builder.SetStateMachine(stateMachine);
        public void SetResult() => _builder.SetResult();
        public void SetException(Exception exception) => _builder.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }
}
