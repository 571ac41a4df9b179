// Stand-in for Cysharp UniTask: awaitable tasks that resume on the engine's frames.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    /// <summary>
    /// Only Update exists and the timing arguments of Yield, Delay and WaitUntil are ignored,
    /// unlike UniTask, which resumes at the chosen player-loop stage.
    /// </summary>
    public enum PlayerLoopTiming
    {
        Update
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        internal readonly UniTaskCompletionSource Source;

        internal UniTask(UniTaskCompletionSource source)
        {
            Source = source;
        }

        public static UniTask CompletedTask => default;

        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(value);

        public static UniTask Yield() => Yield(PlayerLoopTiming.Update, default);

        public static UniTask Yield(CancellationToken cancellationToken) => Yield(PlayerLoopTiming.Update, cancellationToken);

        public static UniTask Yield(PlayerLoopTiming timing, CancellationToken cancellationToken = default)
        {
            int frame = Time.frameCount;
            return FrameRunner.Schedule(cancellationToken, () => Time.frameCount != frame);
        }

        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false,
            PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            int frame = Time.frameCount;
            double elapsed = 0;
            return FrameRunner.Schedule(cancellationToken, () =>
            {
                if (Time.frameCount == frame)
                    return false;
                elapsed += ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
                // a small tolerance so 48 frames of 1/60 s make 800 ms despite float rounding
                return elapsed * 1000 >= millisecondsDelay - 0.01;
            });
        }

        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default)
        {
            return FrameRunner.Schedule(cancellationToken, predicate);
        }

        public Awaiter GetAwaiter() => new Awaiter(Source);

        /// <summary>
        /// Returns the task itself, because here any task can be awaited many times, while a
        /// UniTask allows only one await unless it is preserved.
        /// </summary>
        public UniTask Preserve() => this;

        public void Forget() => Source?.LogWhenFaulted();

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly UniTaskCompletionSource _source;

            internal Awaiter(UniTaskCompletionSource source)
            {
                _source = source;
            }

            public bool IsCompleted => _source == null || _source.IsCompleted;

            public void GetResult() => _source?.ThrowIfFaulted();

            public void OnCompleted(Action continuation) => _source.OnCompleted(continuation);

            public void UnsafeOnCompleted(Action continuation) => _source.OnCompleted(continuation);
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        private readonly Promise<T> _source;
        private readonly T _result;

        internal UniTask(Promise<T> source)
        {
            _source = source;
            _result = default;
        }

        public UniTask(T result)
        {
            _source = null;
            _result = result;
        }

        public Awaiter GetAwaiter() => new Awaiter(this);

        public void Forget() => _source?.LogWhenFaulted();

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly UniTask<T> _task;

            internal Awaiter(UniTask<T> task)
            {
                _task = task;
            }

            public bool IsCompleted => _task._source == null || _task._source.IsCompleted;

            public T GetResult()
            {
                if (_task._source == null)
                    return _task._result;
                _task._source.ThrowIfFaulted();
                return _task._source.Result;
            }

            public void OnCompleted(Action continuation) => _task._source.OnCompleted(continuation);

            public void UnsafeOnCompleted(Action continuation) => _task._source.OnCompleted(continuation);
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget()
        {
        }
    }

    public class UniTaskCompletionSource
    {
        private Action _continuations;
        private Exception _error;

        internal bool IsCompleted { get; private set; }

        public UniTask Task => new UniTask(this);

        public bool TrySetResult() => Complete(null);

        internal bool TrySetException(Exception error) => Complete(error);

        internal bool TrySetCanceled() => Complete(new OperationCanceledException());

        internal static UniTask Canceled()
        {
            UniTaskCompletionSource source = new UniTaskCompletionSource();
            source.TrySetCanceled();
            return source.Task;
        }

        protected bool Complete(Exception error)
        {
            if (IsCompleted)
                return false;
            IsCompleted = true;
            _error = error;
            Action continuations = _continuations;
            _continuations = null;
            continuations?.Invoke();
            return true;
        }

        internal void OnCompleted(Action continuation)
        {
            if (IsCompleted)
                continuation();
            else
                _continuations += continuation;
        }

        internal void ThrowIfFaulted()
        {
            if (_error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_error).Throw();
        }

        internal void LogWhenFaulted()
        {
            OnCompleted(() => LogUnlessCanceled(_error));
        }

        internal static void LogUnlessCanceled(Exception error)
        {
            if (error != null && !(error is OperationCanceledException))
                Debug.LogException(error);
        }
    }

    internal sealed class Promise<T> : UniTaskCompletionSource
    {
        internal T Result;

        internal bool TrySetResult(T result)
        {
            if (IsCompleted)
                return false;
            Result = result;
            return Complete(null);
        }
    }
}
