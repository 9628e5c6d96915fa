/*
 * Runs an owner's dispose actions at most once: Dispose(bool) flips a flag under a lock, then,
 * outside the lock, calls the managed action only when disposing is true and the unmanaged action
 * in both cases.
 */
using System;

namespace TuyaSmart.Util
{
    /// <summary>
    /// Runs the owner's dispose actions once: the managed one on Dispose(true), the unmanaged one
    /// on either call.
    /// </summary>
    public class DisposeService<T>
    {
        private readonly T owner;
        private readonly Action<T> managedDisposeAction;
        private readonly Action<T> unmanagedDisposeAction;
        private bool disposed;

        public DisposeService(T owner, Action<T> managedDisposeAction, Action<T> unmanagedDisposeAction)
        {
            this.owner = owner;
            this.managedDisposeAction = managedDisposeAction;
            this.unmanagedDisposeAction = unmanagedDisposeAction;
        }

        public void Dispose(bool disposing)
        {
            lock (this)
            {
                if (disposed)
                    return;
                // Set before any action runs, so later or concurrent calls return at once, even
                // when an action throws.
                disposed = true;
            }
            if (disposing)
                managedDisposeAction?.Invoke(owner);
            unmanagedDisposeAction?.Invoke(owner);
        }
    }
}
