/*
 * Wraps a SemaphoreSlim so that each acquire and release writes a trace line to the cMELRADEX log
 * while logging is active, with the caller's stack frame added when requested. Every wait first
 * tries a zero-timeout acquire; only if that fails does it log "Waiting" and then block or await.
 * After a successful acquire it logs "Locked" with the current and maximum counts. Releases log
 * the new count and advance a shared LockId once the count reaches the configured maximum, so
 * messages from one full hold-and-release cycle carry the same id. AddCaller supplies the caller
 * suffix for every message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using static MELRADEXBaseSource;

namespace LandaRia
{
    public class MELRADEXSemaphoreSlimTraced : IDisposable
    {
        private SemaphoreSlim m_SemaphoreSlim;

        /// <summary>
        /// Label used in every log message to tell instances apart.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// When true, each log message gets a stack frame suffix from AddCaller; when false, the
        /// suffix is an empty string.
        /// </summary>
        public bool DisplayCaller { get; set; }

        /// <summary>
        /// Builds the text appended to every log message: ", " followed by the frame text when
        /// DisplayCaller is set, otherwise nothing.
        /// </summary>
        private string AddCaller()
        {
            string lRet = null;

            if (DisplayCaller)
            {
                lRet = ", " + MELRADEXBase.StackFrame(true, 3);

                // Frame 3 is the caller of the public method when called from here through a wait
                // or release. When that frame names the wrapper method MELRADEXSemaphoreSlimWait,
                // one more frame is skipped so the real caller is shown.
                if (lRet.Contains("MELRADEXSemaphoreSlimWait"))
                {
                    lRet = ", " + MELRADEXBase.StackFrame(true, 4);
                }
            }
            else
            {
                lRet = "";
            }

            return lRet;
        }

        /// <summary>
        /// Starts at 1 and is only written inside lock(m_SemaphoreSlim) in the Release methods. The
        /// Wait methods read it without that lock, so a message can show the id from just before or
        /// just after a concurrent increment.
        /// </summary>
        private long m_LockId = 1;
        /// <summary>
        /// Kept even when it is the default, because both Release methods compare the new count
        /// against it to decide when a cycle ends.
        /// </summary>
        private int m_MaxCount = int.MaxValue;

        public MELRADEXSemaphoreSlimTraced(string Name, int initialCount, int maxCount = int.MaxValue)
        {
            this.Name = Name;
            m_MaxCount = maxCount;

            // int.MaxValue means no explicit maximum was given, so the single-argument constructor
            // is used and SemaphoreSlim applies its own default limit.
            if (maxCount == int.MaxValue)
            {
                m_SemaphoreSlim = new SemaphoreSlim(initialCount);
            }
            else
            {
                m_SemaphoreSlim = new SemaphoreSlim(initialCount, maxCount);
            }
        }

        public WaitHandle AvailableWaitHandle
        {
            get
            {
                return m_SemaphoreSlim.AvailableWaitHandle;
            }
        }

        /// <summary>
        /// Unlogged pass-through; another thread can change the count right after it is read.
        /// </summary>
        public int CurrentCount
        {
            get
            {
                return m_SemaphoreSlim.CurrentCount;
            }
        }

        public int Release()
        {
            // SemaphoreSlim.Release returns the count before the release, so the new count is lRet
            // + 1. The semaphore is released before the lock is taken, so a waiter on another
            // thread may log "Locked" before this message and before any LockId change.
            int lRet = m_SemaphoreSlim.Release();

            lock (m_SemaphoreSlim)
            {
                if (cMELRADEX.cMELRADEXLog.LogIsActive) cMELRADEX.cMELRADEXLog.InsertMsg($"Released SemaphoreSlim {Name}, LockId={m_LockId:n0}, NewCount={lRet + 1:n0}" + AddCaller(), true, true);

                // Example: maxCount 1, initialCount 1. Wait drops the count to 0, and Release
                // returns 0. Since 0 + 1 >= 1, LockId goes from 1 to 2. With the default maximum,
                // the id only advances if the count reaches int.MaxValue.
                if (lRet + 1 >= m_MaxCount)
                {
                    // Release of last lock increments LockId
                    m_LockId += 1;
                }
            }

            return lRet;
        }

        public int Release(int releaseCount)
        {
            // Returns the previous count. Example: maxCount 3, count 1, Release(2) returns 1;
            // since 1 + 2 >= 3, LockId advances.
            int lRet = m_SemaphoreSlim.Release(releaseCount);

            lock (m_SemaphoreSlim)
            {
                if (cMELRADEX.cMELRADEXLog.LogIsActive) cMELRADEX.cMELRADEXLog.InsertMsg($"Released SemaphoreSlim {Name}, LockId={m_LockId:n0}, NewCount={lRet + releaseCount:n0}" + AddCaller(), true, true);

                if (lRet + releaseCount >= m_MaxCount)
                {
                    // Release of last lock increments LockId
                    m_LockId += 1;
                }
            }

            return lRet;
        }

        public void Wait()
        {
            // Zero-timeout probe: if the semaphore is free it is taken at once and no "Waiting"
            // line is written, so that line only appears under contention.
            if (!m_SemaphoreSlim.Wait(0))
            {
                if (cMELRADEX.cMELRADEXLog.LogIsActive) cMELRADEX.cMELRADEXLog.InsertMsg($"Waiting for SemaphoreSlim {Name}, LockId={m_LockId:n0}" + AddCaller(), true, true);
                m_SemaphoreSlim.Wait();
            }
            // CurrentCount is read after the acquire and may already reflect other threads' waits
            // or releases.
            if (cMELRADEX.cMELRADEXLog.LogIsActive) cMELRADEX.cMELRADEXLog.InsertMsg($"Locked SemaphoreSlim {Name}, LockId={m_LockId:n0}, CurrentCount={m_SemaphoreSlim.CurrentCount:n0}, MaxCount={m_MaxCount:n0}" + AddCaller(), true, true);
        }

        public void Wait(CancellationToken cancellationToken)
        {
            // The probe does not take the token, so a free semaphore is acquired even if the token
            // is already cancelled.
            if (!m_SemaphoreSlim.Wait(0))
            {
                if (cMELRADEX.cMELRADEXLog.LogIsActive) cMELRADEX.cMELRADEXLog.InsertMsg($"Waiting for SemaphoreSlim {Name}, LockId={m_LockId:n0}" + AddCaller(), true, true);
                // On cancellation SemaphoreSlim throws OperationCanceledException, so no "Locked"
                // line is written.
                m_SemaphoreSlim.Wait(cancellationToken);
            }
            if (cMELRADEX.cMELRADEXLog.LogIsActive) cMELRADEX.cMELRADEXLog.InsertMsg($"Locked SemaphoreSlim {Name}, LockId={m_LockId:n0}, CurrentCount={m_SemaphoreSlim.CurrentCount:n0}, MaxCount={m_MaxCount:n0}" + AddCaller(), true, true);
        }

        public bool Wait(int millisecondsTimeout, CancellationToken cancellationToken)
        {
            if (!m_SemaphoreSlim.Wait(0))
            {
                if (cMELRADEX.cMELRADEXLog.LogIsActive) cMELRADEX.cMELRADEXLog.InsertMsg($"Waiting for SemaphoreSlim {Name}, LockId={m_LockId:n0}" + AddCaller(), true, true);
                // A timeout returns false without a "Locked" line; a cancellation throws instead
                // of returning.
                if (!m_SemaphoreSlim.Wait(millisecondsTimeout, cancellationToken)) return false;
            }
            if (cMELRADEX.cMELRADEXLog.LogIsActive) cMELRADEX.cMELRADEXLog.InsertMsg($"Locked SemaphoreSlim {Name}, LockId={m_LockId:n0}, CurrentCount={m_SemaphoreSlim.CurrentCount:n0}, MaxCount={m_MaxCount:n0}" + AddCaller(), true, true);

            return true;
        }

        public bool Wait(TimeSpan timeout)
        {
            if (!m_SemaphoreSlim.Wait(0))
            {
                if (cMELRADEX.cMELRADEXLog.LogIsActive) cMELRADEX.cMELRADEXLog.InsertMsg($"Waiting for SemaphoreSlim {Name}, LockId={m_LockId:n0}" + AddCaller(), true, true);
                // Returns false on timeout, leaving the count unchanged and logging nothing
                // further.
                if (!m_SemaphoreSlim.Wait(timeout)) return false;
            }
            if (cMELRADEX.cMELRADEXLog.LogIsActive) cMELRADEX.cMELRADEXLog.InsertMsg($"Locked SemaphoreSlim {Name}, LockId={m_LockId:n0}, CurrentCount={m_SemaphoreSlim.CurrentCount:n0}, MaxCount={m_MaxCount:n0}" + AddCaller(), true, true);

            return true;
        }

        public bool Wait(int millisecondsTimeout)
        {
            if (!m_SemaphoreSlim.Wait(0))
            {
                if (cMELRADEX.cMELRADEXLog.LogIsActive) cMELRADEX.cMELRADEXLog.InsertMsg($"Waiting for SemaphoreSlim {Name}, LockId={m_LockId:n0}" + AddCaller(), true, true);
                if (!m_SemaphoreSlim.Wait(millisecondsTimeout)) return false;
            }
            if (cMELRADEX.cMELRADEXLog.LogIsActive) cMELRADEX.cMELRADEXLog.InsertMsg($"Locked SemaphoreSlim {Name}, LockId={m_LockId:n0}, CurrentCount={m_SemaphoreSlim.CurrentCount:n0}, MaxCount={m_MaxCount:n0}" + AddCaller(), true, true);

            return true;
        }

        public async Task<bool> WaitAsync(int millisecondsTimeout)
        {
            // Same probe-then-wait pattern as the synchronous overloads, with each step awaited.
            if (!await m_SemaphoreSlim.WaitAsync(0))
            {
                if (cMELRADEX.cMELRADEXLog.LogIsActive) cMELRADEX.cMELRADEXLog.InsertMsg($"Waiting for SemaphoreSlim {Name}, LockId={m_LockId:n0}" + AddCaller(), true, true);
                if (!await m_SemaphoreSlim.WaitAsync(millisecondsTimeout)) return false;
            }
            if (cMELRADEX.cMELRADEXLog.LogIsActive) cMELRADEX.cMELRADEXLog.InsertMsg($"Locked SemaphoreSlim {Name}, LockId={m_LockId:n0}, CurrentCount={m_SemaphoreSlim.CurrentCount:n0}, MaxCount={m_MaxCount:n0}" + AddCaller(), true, true);

            return true;
        }

        public async Task WaitAsync(CancellationToken cancellationToken)
        {
            if (!await m_SemaphoreSlim.WaitAsync(0))
            {
                if (cMELRADEX.cMELRADEXLog.LogIsActive) cMELRADEX.cMELRADEXLog.InsertMsg($"Waiting for SemaphoreSlim {Name}, LockId={m_LockId:n0}" + AddCaller(), true, true);
                // Cancellation surfaces as an exception from the awaited task, so the "Locked"
                // line is skipped.
                await m_SemaphoreSlim.WaitAsync(cancellationToken);
            }
            if (cMELRADEX.cMELRADEXLog.LogIsActive) cMELRADEX.cMELRADEXLog.InsertMsg($"Locked SemaphoreSlim {Name}, LockId={m_LockId:n0}, CurrentCount={m_SemaphoreSlim.CurrentCount:n0}, MaxCount={m_MaxCount:n0}" + AddCaller(), true, true);
        }

        public async Task<bool> WaitAsync(TimeSpan timeout)
        {
            if (!await m_SemaphoreSlim.WaitAsync(0))
            {
                if (cMELRADEX.cMELRADEXLog.LogIsActive) cMELRADEX.cMELRADEXLog.InsertMsg($"Waiting for SemaphoreSlim {Name}, LockId={m_LockId:n0}" + AddCaller(), true, true);
                if (!await m_SemaphoreSlim.WaitAsync(timeout)) return false;
            }
            if (cMELRADEX.cMELRADEXLog.LogIsActive) cMELRADEX.cMELRADEXLog.InsertMsg($"Locked SemaphoreSlim {Name}, LockId={m_LockId:n0}, CurrentCount={m_SemaphoreSlim.CurrentCount:n0}, MaxCount={m_MaxCount:n0}" + AddCaller(), true, true);

            return true;
        }

        public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (!await m_SemaphoreSlim.WaitAsync(0))
            {
                if (cMELRADEX.cMELRADEXLog.LogIsActive) cMELRADEX.cMELRADEXLog.InsertMsg($"Waiting for SemaphoreSlim {Name}, LockId={m_LockId:n0}" + AddCaller(), true, true);
                // Returns false only on timeout; cancellation throws instead.
                if (!await m_SemaphoreSlim.WaitAsync(timeout, cancellationToken)) return false;
            }
            if (cMELRADEX.cMELRADEXLog.LogIsActive) cMELRADEX.cMELRADEXLog.InsertMsg($"Locked SemaphoreSlim {Name}, LockId={m_LockId:n0}, CurrentCount={m_SemaphoreSlim.CurrentCount:n0}, MaxCount={m_MaxCount:n0}" + AddCaller(), true, true);

            return true;
        }

        public void Dispose()
        {
            // The null check makes repeated Dispose calls do nothing after the first.
            if (m_SemaphoreSlim != null)
            {
                m_SemaphoreSlim.Dispose();
                m_SemaphoreSlim = null;
            }
        }
    }
}
