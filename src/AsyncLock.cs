/*
 * Provides an asynchronous mutual-exclusion lock over a SemaphoreSlim with one slot. LockAsync
 * waits on the semaphore and yields an IDisposable whose Dispose releases it, so a caller holds
 * the lock for the span of a using block. One Releaser is built per lock and reused for every
 * acquisition.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LightningEngine
{
    /// <summary>
    /// SynchronizationLock
    /// </summary>
    public sealed class AsyncLock
    {
        private readonly System.Threading.SemaphoreSlim m_semaphore = new SemaphoreSlim(1, 1);
        private readonly Task<IDisposable> m_releaser;

        public AsyncLock()
        {
            m_releaser = Task.FromResult((IDisposable)new Releaser(this));
        }

        /// <summary>
        /// Lock
        /// </summary>
        /// <returns></returns>
        public Task<IDisposable> LockAsync()
        {
            var wait = m_semaphore.WaitAsync();

            // When the slot was free the wait has already completed, so the cached completed task
            // is returned without scheduling a continuation.
            if (wait.IsCompleted)
            {
                return m_releaser;
            }

            return wait.ContinueWith((_, state) => (IDisposable)state,
                                m_releaser.Result, CancellationToken.None,
                                TaskContinuationOptions.ExecuteSynchronously,
                                TaskScheduler.Default);
        }

        /// <summary>
        /// Release
        /// </summary>
        private sealed class Releaser : IDisposable
        {
            private readonly AsyncLock m_toRelease;

            internal Releaser(AsyncLock toRelease)
            {
                this.m_toRelease = toRelease;
            }

            public void Dispose()
            {
                // Each Dispose releases once; a second release while the slot is free exceeds the
                // maximum of 1 and makes SemaphoreSlim throw SemaphoreFullException.
                m_toRelease.m_semaphore.Release();
            }
        }
    }
}
