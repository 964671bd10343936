using System.Collections.Generic;
using System.Threading;

namespace LandaRia
{
    /// <summary>
    /// A reader/writer lock that lets waiters in first come, first served: a reader that asks
    /// after a waiting writer waits behind it. Readers share the lock; one upgradeable reader may
    /// hold it beside readers; a writer holds it alone.
    /// </summary>
    public class MELRADEXFifoLock
    {
        private enum Mode { Read, Upgradeable, Write }
        private sealed class Waiter
        {
            public Mode Mode;
        }

        private readonly object m_Sync = new object();
        private readonly LinkedList<Waiter> m_Waiters = new LinkedList<Waiter>();
        private int m_Readers;
        private bool m_Upgradeable;
        private bool m_Writer;

        public void EnterReadLock() { Enter(Mode.Read); }
        public void EnterUpgradeableReadLock() { Enter(Mode.Upgradeable); }
        public void EnterWriteLock() { Enter(Mode.Write); }

        public void ExitReadLock() { Exit(() => m_Readers--); }
        public void ExitUpgradeableReadLock() { Exit(() => m_Upgradeable = false); }
        public void ExitWriteLock() { Exit(() => m_Writer = false); }

        private bool CanEnter(Mode Mode)
        {
            switch (Mode)
            {
                case Mode.Read:
                    return !m_Writer;
                case Mode.Upgradeable:
                    return !m_Writer && !m_Upgradeable;
                default:
                    // A writer waits for the readers to leave, except that the upgradeable holder
                    // may upgrade.
                    return !m_Writer && m_Readers == 0 && (!m_Upgradeable || Thread.CurrentThread.ManagedThreadId == m_UpgradeableThreadId);
            }
        }

        private int m_UpgradeableThreadId;

        private void Enter(Mode Mode)
        {
            lock (m_Sync)
            {
                Waiter Me = new Waiter { Mode = Mode };
                LinkedListNode<Waiter> Node = m_Waiters.AddLast(Me);
                // The upgradeable holder's write request does not queue behind waiters that wait
                // for it to leave.
                bool Upgrade = Mode == Mode.Write && m_Upgradeable && Thread.CurrentThread.ManagedThreadId == m_UpgradeableThreadId;
                while ((!Upgrade && m_Waiters.First != Node) || !CanEnter(Mode))
                    Monitor.Wait(m_Sync);
                m_Waiters.Remove(Node);
                switch (Mode)
                {
                    case Mode.Read:
                        m_Readers++;
                        break;
                    case Mode.Upgradeable:
                        m_Upgradeable = true;
                        m_UpgradeableThreadId = Thread.CurrentThread.ManagedThreadId;
                        break;
                    default:
                        m_Writer = true;
                        break;
                }
                Monitor.PulseAll(m_Sync);
            }
        }

        private void Exit(System.Action Release)
        {
            lock (m_Sync)
            {
                Release();
                Monitor.PulseAll(m_Sync);
            }
        }
    }
}
