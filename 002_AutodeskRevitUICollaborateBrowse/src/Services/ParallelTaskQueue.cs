/*
 * Limits how many tasks run at once. Enqueue stores an input, and StartWaiting creates tasks for
 * waiting inputs while running slots are free. When a task completes, Finish hands it with its
 * input to the oldest pending Dequeue or stores it, then starts the next waiting input. The four
 * pieces of state are read and changed only under mLock; creating tasks and completing Dequeue
 * calls happen outside it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Autodesk.Revit.UI.CollaborateBrowser.Services
{
    internal static class ParallelTaskQueue
    {
        public static ParallelTaskQueue<TIn, TTask> Create<TIn, TTask>(int maxRunning, ParallelTaskQueue<TIn, TTask>.CreateTaskCallback createTask)
            where TTask : Task
        {
            return new ParallelTaskQueue<TIn, TTask>(maxRunning, createTask);
        }
    }

    /// <summary>
    /// Runs at most maxRunning tasks at once, one for each enqueued input, and hands them back in
    /// the order they finish. A faulted or cancelled task is handed back like any other.
    /// </summary>
    internal class ParallelTaskQueue<TIn, TTask> where TTask : Task
    {
        /// <summary>
        /// The queue always passes CancellationToken.None.
        /// </summary>
        public delegate TTask CreateTaskCallback(TIn input, CancellationToken token);

        private readonly object mLock = new object();
        private readonly int mMaxRunning;
        private readonly CreateTaskCallback mCreateTask;
        private readonly Queue<TIn> mWaiting = new Queue<TIn>();
        private readonly Queue<Tuple<TIn, TTask>> mFinished = new Queue<Tuple<TIn, TTask>>();
        private readonly Queue<TaskCompletionSource<Tuple<TIn, TTask>>> mDequeuers = new Queue<TaskCompletionSource<Tuple<TIn, TTask>>>();
        /// <summary>
        /// Counts tasks that have been started but whose Finish has not yet run.
        /// </summary>
        private int mRunning;

        public ParallelTaskQueue(int maxRunning, CreateTaskCallback createTask)
        {
            if (maxRunning < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxRunning));
            }
            mMaxRunning = maxRunning;
            mCreateTask = createTask;
        }

        /// <summary>True when nothing waits, runs or is left to dequeue.</summary>
        public bool IsEmpty
        {
            get
            {
                lock (mLock)
                {
                    // A task that has completed but whose Finish has not yet run still counts as
                    // running here.
                    return mWaiting.Count == 0 && mRunning == 0 && mFinished.Count == 0;
                }
            }
        }

        /// <summary>May be called from any thread.</summary>
        public void Enqueue(TIn input)
        {
            lock (mLock)
            {
                mWaiting.Enqueue(input);
            }
            StartWaiting();
        }

        /// <summary>The next task to finish, with its input.</summary>
        public Task<Tuple<TIn, TTask>> Dequeue()
        {
            lock (mLock)
            {
                if (mFinished.Count > 0)
                {
                    return Task.FromResult(mFinished.Dequeue());
                }
                // RunContinuationsAsynchronously keeps code that awaits this Dequeue from running
                // inline inside the SetResult call in Finish.
                var dequeuer = new TaskCompletionSource<Tuple<TIn, TTask>>(TaskCreationOptions.RunContinuationsAsynchronously);
                mDequeuers.Enqueue(dequeuer);
                return dequeuer.Task;
            }
        }

        private void StartWaiting()
        {
            while (true)
            {
                TIn input;
                lock (mLock)
                {
                    // With maxRunning 2 and three inputs enqueued, two tasks start. The third
                    // waits until a Finish lowers mRunning to 1.
                    if (mRunning >= mMaxRunning || mWaiting.Count == 0)
                    {
                        return;
                    }
                    input = mWaiting.Dequeue();
                    // The slot is taken under the lock before the task is created. Calls on
                    // several threads therefore cannot start more than maxRunning tasks.
                    mRunning++;
                }
                TTask task = mCreateTask(input, CancellationToken.None);
                // ExecuteSynchronously runs Finish on the completing thread. For a task that is
                // already complete, Finish can run inline here before the loop goes on.
                task.ContinueWith(done => Finish(input, task), TaskContinuationOptions.ExecuteSynchronously);
            }
        }

        private void Finish(TIn input, TTask task)
        {
            TaskCompletionSource<Tuple<TIn, TTask>> dequeuer = null;
            var result = Tuple.Create(input, task);
            lock (mLock)
            {
                mRunning--;
                if (mDequeuers.Count > 0)
                {
                    // A waiting Dequeue gets the result directly, oldest caller first; otherwise
                    // the result is stored in mFinished.
                    dequeuer = mDequeuers.Dequeue();
                }
                else
                {
                    mFinished.Enqueue(result);
                }
            }
            if (dequeuer != null)
            {
                dequeuer.SetResult(result);
            }
            // The freed slot starts the next waiting input, if there is one.
            StartWaiting();
        }
    }
}
