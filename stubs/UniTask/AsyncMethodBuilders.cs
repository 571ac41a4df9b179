// Stand-in for UniTask's async method builders: `async UniTask`, `async UniTask<T>` and `async UniTaskVoid` methods.
using System;
using System.Runtime.CompilerServices;

namespace Cysharp.Threading.Tasks
{
    internal sealed class StateMachineBox<TStateMachine> where TStateMachine : IAsyncStateMachine
    {
        private TStateMachine _stateMachine;

        // The builder lives inside the state machine: set its action before copying it into the box.
        internal static Action Get(ref Action moveNext, ref TStateMachine stateMachine)
        {
            if (moveNext == null)
            {
                StateMachineBox<TStateMachine> box = new StateMachineBox<TStateMachine>();
                moveNext = box.MoveNext;
                box._stateMachine = stateMachine;
            }
            return moveNext;
        }

        private void MoveNext() => _stateMachine.MoveNext();
    }

    public struct AsyncUniTaskMethodBuilder
    {
        private UniTaskCompletionSource _source;
        private Action _moveNext;

        public static AsyncUniTaskMethodBuilder Create() => default;

        public UniTask Task => new UniTask(_source);

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
            => stateMachine.MoveNext();

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }

        public void SetResult() => _source?.TrySetResult();

        public void SetException(Exception exception)
            => (_source ??= new UniTaskCompletionSource()).TrySetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            _source ??= new UniTaskCompletionSource();
            awaiter.OnCompleted(StateMachineBox<TStateMachine>.Get(ref _moveNext, ref stateMachine));
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => AwaitOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        private Promise<T> _source;
        private Action _moveNext;
        private T _result;

        public static AsyncUniTaskMethodBuilder<T> Create() => default;

        public UniTask<T> Task => _source != null ? new UniTask<T>(_source) : new UniTask<T>(_result);

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
            => stateMachine.MoveNext();

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }

        public void SetResult(T result)
        {
            if (_source == null)
                _result = result;
            else
                _source.TrySetResult(result);
        }

        public void SetException(Exception exception) => (_source ??= new Promise<T>()).TrySetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            _source ??= new Promise<T>();
            awaiter.OnCompleted(StateMachineBox<TStateMachine>.Get(ref _moveNext, ref stateMachine));
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => AwaitOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskVoidMethodBuilder
    {
        private Action _moveNext;

        public static AsyncUniTaskVoidMethodBuilder Create() => default;

        public UniTaskVoid Task => default;

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
            => stateMachine.MoveNext();

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }

        public void SetResult()
        {
        }

        public void SetException(Exception exception) => UniTaskCompletionSource.LogUnlessCanceled(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.OnCompleted(StateMachineBox<TStateMachine>.Get(ref _moveNext, ref stateMachine));

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => AwaitOnCompleted(ref awaiter, ref stateMachine);
    }
}
