using System;
using System.Threading;

namespace TalroVia
{
    /// <summary>
    /// Provides a simple cooperative synchronization mechanism between different
    /// processes based on Runtime.Mutex class. Implements IDisposable pattern as well.
    /// </summary>
    public class OSLock : IDisposable
    {
        private readonly string name;
        private readonly Mutex mutex;
        private bool _isMutexAcquired;
        private bool _isDisposed;

        private readonly object processLock = new object();

        public OSLock(string uniqueId)
        {
            // A backslash would add another namespace prefix to the kernel object name.
            if (uniqueId == null || uniqueId.IndexOf('\\') != -1)
                throw new ArgumentException("Invalid parameter: \"uniqueId\"!");

            this.name = uniqueId;
            // The Global prefix makes the mutex visible across all sessions on the machine, not
            // only the current logon.
            this.mutex = new Mutex(false, "Global\\" + uniqueId);
        }

        /// <summary>
        /// Gets whether the lock has been acquired.
        /// </summary>
        public bool IsMutexAcquired
        {
            get { lock (processLock) { return _isMutexAcquired; } }
        }

        /// <summary>
        /// Attempts to acquire the lock without waiting.
        /// </summary>
        /// <returns>True if the lock has been acquired, or false if the lock is already acquired</returns>
        public bool AcquireWithoutWait()
        {
            return Acquire(TimeSpan.Zero);
        }

        /// <summary>
        /// Attempts to acquire the lock, returning true if the lock has been acquired.
        /// </summary>
        /// <param name="timeout">The time to wait, or 
        /// System.Threading.Timeout.InfiniteTimeSpan to wait indefinitely.</param>
        public bool Acquire(TimeSpan timeout)
        {
            ThrowIfDisposed();
            lock (processLock)
            {
                if (IsMutexAcquired)
                    throw new InvalidOperationException("The lock is already acquired!");

                bool result;
                try
                {
                    // With a zero timeout this only tests the mutex and never blocks.
                    result = mutex.WaitOne(timeout, false);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is still owned by this thread after the exception, so it
                    // counts as acquired.
                    result = true;
                }

                if (result)
                    _isMutexAcquired = true;

                return result;
            }
        }

        /// <summary>
        /// Releases the lock.
        /// </summary>
        public void Release()
        {
            ThrowIfDisposed();
            Release_WithoutDisposeCheck();
        }

        private void Release_WithoutDisposeCheck()
        {
            lock (processLock)
            {
                if (!IsMutexAcquired)
                    return;

                // ReleaseMutex must run on the thread that acquired the mutex, or it throws; the
                // flag is cleared only after it succeeds, so the lock can still be released.
                mutex.ReleaseMutex();
                _isMutexAcquired = false;
            }
        }

        public bool IsDisposed
        {
            get { lock (processLock) { return _isDisposed; } }
        }

        private void ThrowIfDisposed()
        {
            if (IsDisposed)
                throw new ObjectDisposedException(null);
        }

        /// <summary>
        /// Frees all the resources held. See IDisposable.Dispose() for more
        /// information.
        /// </summary>
        public void Dispose()
        {
            lock (processLock)
            {
                if (IsDisposed)
                    return;

                // Marked disposed first, so a failing release still leaves the object disposed and
                // a second Dispose returns at once.
                _isDisposed = true;

                try
                {
                    Release_WithoutDisposeCheck();
                }
                catch
                {
                    try
                    {
                        mutex.Dispose();
                    }
                    catch { }
                    // The mutex is disposed even when release fails, and the original exception is
                    // then rethrown.
                    throw;
                }
                mutex.Dispose();
            }
        }
    }
}
