// Stand-in for UniTask's player loop runner: resumes pending awaits once a frame, after Update.
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    internal static class FrameRunner
    {
        private static readonly List<Func<bool>> _pending = new List<Func<bool>>();

        static FrameRunner()
        {
            EngineLoop.AfterUpdatePhase += Run;
            EngineLoop.Resetting += () => _pending.Clear();
        }

        // Completes the returned task on the first frame check where isDone is true.
        internal static UniTask Schedule(CancellationToken cancellationToken, Func<bool> isDone)
        {
            if (cancellationToken.IsCancellationRequested)
                return UniTaskCompletionSource.Canceled();

            UniTaskCompletionSource source = new UniTaskCompletionSource();
            _pending.Add(() =>
            {
                if (cancellationToken.IsCancellationRequested)
                    return source.TrySetCanceled();
                bool done;
                try
                {
                    done = isDone();
                }
                catch (Exception error)
                {
                    return source.TrySetException(error);
                }
                return done && source.TrySetResult();
            });
            return source.Task;
        }

        private static void Run()
        {
            // Work queued while running (past count) waits for the next frame.
            int count = _pending.Count;
            int kept = 0;
            for (int i = 0; i < count; i++)
            {
                Func<bool> step = _pending[i];
                bool done;
                try
                {
                    done = step();
                }
                catch (Exception error)
                {
                    Debug.LogException(error);
                    done = true;
                }
                if (!done)
                    _pending[kept++] = step;
            }
            _pending.RemoveRange(kept, count - kept);
        }
    }
}
