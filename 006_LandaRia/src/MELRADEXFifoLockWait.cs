/*
 * Wraps a lock object so that a using block holds a read, upgradeable read or write lock for its
 * duration. One of three static factories enters the chosen lock and records which kind it took.
 * The private constructor forces every instance through those factories. Dispose then calls the
 * matching exit method once, guarded by disposedValue, so each wrapper releases only the lock it
 * entered.
 */
using System;
namespace LandaRia
{
    // Creates a disposable item for using that will lock on create and unlock on dispose of a block using a using block
    public class MELRADEXFifoLockWait : IDisposable
    {
        private MELRADEXFifoLock m_MELRADEXLock;
        /// <summary>
        /// Numbering starts at 1, so a field left at its default 0 matches no case and falls to the
        /// default branch, releasing nothing.
        /// </summary>
        private enum LockTypeCreated
        {
            ReadLock = 1,
            Upgradeable,
            Write
        }
        private LockTypeCreated m_LockTypeCreated;
        private bool disposedValue;

        private MELRADEXFifoLockWait(MELRADEXFifoLock LockObject)
        {
            m_MELRADEXLock = LockObject;
        }
        public static MELRADEXFifoLockWait CreateReadLock(MELRADEXFifoLock LockObject)
        {
            MELRADEXFifoLockWait ReturnItem = new MELRADEXFifoLockWait(LockObject);
            // The lock is entered before the wrapper is returned, so if entering throws, the
            // caller gets no instance and there is nothing to release.
            LockObject.EnterReadLock();
            ReturnItem.m_LockTypeCreated = LockTypeCreated.ReadLock;
            return ReturnItem;
        }
        public static MELRADEXFifoLockWait CreateWriteLock(MELRADEXFifoLock LockObject)
        {
            MELRADEXFifoLockWait ReturnItem = new MELRADEXFifoLockWait(LockObject);
            LockObject.EnterWriteLock();
            ReturnItem.m_LockTypeCreated = LockTypeCreated.Write;
            return ReturnItem;
        }
        public static MELRADEXFifoLockWait CreateUpgradeableReadLock(MELRADEXFifoLock LockObject)
        {
            MELRADEXFifoLockWait ReturnItem = new MELRADEXFifoLockWait(LockObject);
            LockObject.EnterUpgradeableReadLock();
            ReturnItem.m_LockTypeCreated = LockTypeCreated.Upgradeable;
            return ReturnItem;
        }
        protected virtual void Dispose(bool disposing)
        {
            // A repeated Dispose skips everything, so one wrapper never exits the lock twice.
            if (!disposedValue)
            {
                // Only a call with disposing true releases the lock; with false the object is just
                // marked disposed.
                if (disposing)
                {
                    if (m_MELRADEXLock != null)
                    {
                        switch (m_LockTypeCreated)
                        {
                            case LockTypeCreated.ReadLock:
                                m_MELRADEXLock.ExitReadLock();
                                break;
                            case LockTypeCreated.Upgradeable:
                                m_MELRADEXLock.ExitUpgradeableReadLock();
                                break;
                            case LockTypeCreated.Write:
                                m_MELRADEXLock.ExitWriteLock();
                                break;
                            default:
                                break;
                        }
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
