/*
 * Wraps a System.Threading.Mutex so that it can be re-entered by the owning thread and so that
 * each wait, lock and release is written to the cMELRADEX log while logging is active. A C# lock
 * on the same Mutex object guards the bookkeeping fields (owner thread id, nest level, lock id,
 * hold stopwatch). The blocking OS wait runs outside that lock, so the owner can still get into
 * ReleaseMutex while other threads are waiting. Only the outermost WaitOne takes the OS mutex, and
 * only the matching last ReleaseMutex frees it, so every successful WaitOne needs exactly one
 * ReleaseMutex on the same thread.
 */
using static MELRADEXBaseSource;
using System;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
using System.Runtime.CompilerServices;

namespace LandaRia
{
public class MELRADEXMutexTraced : IDisposable
{

    /// <summary>
    /// Serves both as the OS mutex and as the monitor object for every lock block below;
    /// constructors other than the single-argument one replace this instance.
    /// </summary>
    private Mutex m_Mutex = new Mutex();
    /// <summary>
    /// Times how long the outermost hold lasts; created on the first outer acquisition, restarted
    /// on later ones, and read by ReleaseMutex when the nest level is 1.
    /// </summary>
    private Stopwatch m_LockStopwatch;
    /// <summary>
    /// Used only as a label in log messages; the OS-level name is the separate name argument.
    /// </summary>
    private string m_MutexName;
    /// <summary>
    /// Goes up once per outermost acquisition, so every log line of one hold, nested ones included,
    /// carries the same LockId.
    /// </summary>
    private long m_LockId = 0L;
    /// <summary>
    /// Count of outstanding WaitOne calls by the owning thread; 0 means no thread holds the mutex
    /// through this wrapper.
    /// </summary>
    private int m_NestLevel = 0;
    /// <summary>
    /// Managed thread id of the current owner, or 0 when unowned; compared against the caller to
    /// detect re-entry.
    /// </summary>
    private int m_MutexThreadId = 0;

    public MELRADEXMutexTraced(string MutexName)
    {
        m_MutexName = MutexName;
    }

    public MELRADEXMutexTraced(string MutexName, bool initiallyOwned)
    {
        m_MutexName = MutexName;
        // With initiallyOwned true, the creating thread already owns the OS mutex, so the
        // bookkeeping below records that thread as owner at nest level 1 and starts the hold
        // timer; its first ReleaseMutex then frees the OS mutex.
        m_Mutex = new Mutex(initiallyOwned);
        if (initiallyOwned)
        {
            m_MutexThreadId = Thread.CurrentThread.ManagedThreadId;
            m_NestLevel = 1;
            m_LockId = 1L;
            m_LockStopwatch = Stopwatch.StartNew();
        }
    }

    public MELRADEXMutexTraced(string MutexName, bool initiallyOwned, string name)
    {
        m_MutexName = MutexName;
        m_Mutex = new Mutex(initiallyOwned, name);
    }

    public MELRADEXMutexTraced(string MutexName, bool initiallyOwned, string name, ref bool createdNew)
    {
        m_MutexName = MutexName;
        // createdNew receives the out value of the Mutex constructor: whether a new named system
        // mutex was created rather than an existing one opened.
        m_Mutex = new Mutex(initiallyOwned, name, out createdNew);
    }

    public string MutexName
    {
        get
        {
            return m_MutexName;
        }

        set
        {
            m_MutexName = value;
        }
    }

    /// <summary>
    /// When true, every log message gets the calling stack frame appended through AddCaller.
    /// </summary>
    public bool DisplayCaller { get; set; }

    public SafeWaitHandle SafeWaitHandle
    {
        get
        {
            return m_Mutex.SafeWaitHandle;
        }

        set
        {
            m_Mutex.SafeWaitHandle = value;
        }
    }

    /// <summary>
    /// Returns an empty string unless DisplayCaller is set, otherwise ", " followed by the caller
    /// frame text.
    /// </summary>
    private string AddCaller()
    {
        string str = "";
        if (DisplayCaller)
        {
            // Frame 3 is taken from MELRADEXBase.StackFrame. If that frame is inside
            // MELRADEXMutexWait, frame 4 is used instead, so locks taken through the helper report
            // the helper's caller.
            str = ", " + MELRADEXBase.StackFrame(true, 3);
            if (str.Contains("MELRADEXMutexWait"))
                str = ", " + MELRADEXBase.StackFrame(true, 4);
        }
        else
            str = "";

        return str;
    }

    public void ReleaseMutex()
    {
        // Bookkeeping is read and changed under the monitor so it cannot interleave with the
        // re-entry check or owner setup in WaitOne.
        lock (m_Mutex)
        {
            // The nest level is logged before it is decremented; a value of 1 marks the outermost
            // release, so the total hold time is logged instead of the nest level.
            if (m_NestLevel == 1)
            {
                // last thread released
                var spPILockElapsed = m_LockStopwatch.Elapsed;
                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                    cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Releasing Mutex {0}, LockId={1:n0}, LockDuration={2}", m_MutexName, m_LockId, MELRADEXBase.FormatDuration(spPILockElapsed)) + AddCaller(), true, true);
            }
            else
            {
                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                    cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Releasing Mutex {0}, LockId={1:n0}, NestLevel={2:n0}", m_MutexName, m_LockId, m_NestLevel) + AddCaller(), true, true);
            }
            // Example: two WaitOne calls give level 2; the first release logs NestLevel=2 and
            // leaves 1; the second logs LockDuration, drops to 0, clears the owner and frees the
            // OS mutex.
            m_NestLevel -= 1;
            if (m_NestLevel <= 0)
            {
                m_MutexThreadId = 0;
                m_Mutex.ReleaseMutex();
            }
        }
    }

    public bool WaitOne()
    {
        int threadId = Thread.CurrentThread.ManagedThreadId;

        lock (m_Mutex)
        {
            // The same thread already holds the mutex, so only the count goes up; calling the OS
            // mutex again would add a second OS-level hold that the single final ReleaseMutex
            // would not undo.
            if ((m_NestLevel > 0) & (m_MutexThreadId == threadId))
            {
                m_NestLevel += 1;
                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                    cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Locked Mutex {0}, LockId={1:n0}, NestLevel={2:n0}", m_MutexName, m_LockId, m_NestLevel) + AddCaller(), true, true);
                return true;
            }
        }

        // Stays null when the OS mutex is obtained at once, which makes the log show
        // LockWait=0.0ms.
        Stopwatch stopwatchWait = null;
        // A zero-timeout try first, so the "Waiting for" line is logged only when the thread would
        // actually block; the blocking wait sits outside the monitor so the owner can still enter
        // ReleaseMutex.
        if (!m_Mutex.WaitOne(0))
        {
            if (cMELRADEX.cMELRADEXLog.LogIsActive)
                cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Waiting for Mutex {0}, LockId={1:n0}", m_MutexName, m_LockId) + AddCaller(), true, true);
            stopwatchWait = Stopwatch.StartNew();
            // Blocks with no time limit; this overload always returns true.
            m_Mutex.WaitOne();
            stopwatchWait.Stop();
        }
        lock (m_Mutex)
        {
            // Reaching here means this thread holds the OS mutex, so it becomes the owner; the
            // level goes from 0 to 1 on a fresh acquisition.
            m_MutexThreadId = threadId;
            m_NestLevel += 1;
            if (m_NestLevel == 1)
            {
                // The LockId logged in "Waiting for" is the previous value; it advances only once
                // the lock is actually taken.
                m_LockId += 1;
                if (m_LockStopwatch is null)
                {
                    m_LockStopwatch = new Stopwatch();
                    m_LockStopwatch.Start();
                }
                else
                    m_LockStopwatch.Restart();

            }

            if (cMELRADEX.cMELRADEXLog.LogIsActive)
                cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Locked Mutex {0}, LockId={1:n0}, LockWait={2}, NestLevel={3:n0}", m_MutexName, m_LockId, stopwatchWait == null ? "0.0ms" : MELRADEXBase.FormatDuration(stopwatchWait.Elapsed.TotalMilliseconds), m_NestLevel) + AddCaller(), true, true);
        }

        return true;
    }

    /// <summary>
    /// Same flow as WaitOne(), but it can fail: true on re-entry or acquisition, false when the
    /// timeout elapses.
    /// </summary>
    public bool WaitOne(int millisecondsTimeout)
    {
        bool waitResult = false;
        int threadId = Thread.CurrentThread.ManagedThreadId;

        lock (m_Mutex)
        {
            if ((m_NestLevel > 0) & (m_MutexThreadId == threadId))
            {
                m_NestLevel += 1;
                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                    cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Locked Mutex {0}, LockId={1:n0}, NestLevel={2:n0}", m_MutexName, m_LockId, m_NestLevel) + AddCaller(), true, true);

                return true;
            }
        }

        // A zero timeout makes one non-blocking attempt on the OS mutex and returns false
        // without logging when it fails.
        if (millisecondsTimeout == 0 && !m_Mutex.WaitOne(0))
            return false;

        Stopwatch stopwatchWait = null;
        // A zero timeout that gets this far already took the OS mutex in the single try above, so
        // no second wait is made.
        if (millisecondsTimeout == 0)
            waitResult = true;
        else if (!m_Mutex.WaitOne(0))
        {
            if (cMELRADEX.cMELRADEXLog.LogIsActive)
                cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Waiting for Mutex {0}, LockId={1:n0}", m_MutexName, m_LockId) + AddCaller(), true, true);
            stopwatchWait = Stopwatch.StartNew();
            // Returns false if the timeout passes first; the owner, nest level and LockId stay
            // unchanged in that case.
            waitResult = m_Mutex.WaitOne(millisecondsTimeout);
            stopwatchWait.Stop();
        }
        else
            waitResult = true;

        // On failure, the Timeout field of the log message holds the measured wait in
        // milliseconds, not the requested timeout.
        if (waitResult)
        {
            lock (m_Mutex)
            {
                m_MutexThreadId = threadId;
                m_NestLevel += 1;
                if (m_NestLevel == 1)
                {
                    m_LockId += 1;
                    if (m_LockStopwatch is null)
                    {
                        m_LockStopwatch = new Stopwatch();
                        m_LockStopwatch.Start();
                    }
                    else
                        m_LockStopwatch.Restart();
                }

                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                    cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Locked Mutex {0}, LockId={1:n0}, LockWait={2}, NestLevel={3:n0}", m_MutexName, m_LockId, stopwatchWait == null ? "0.0ms" : MELRADEXBase.FormatDuration(stopwatchWait.Elapsed.TotalMilliseconds), m_NestLevel) + AddCaller(), true, true);
            }
        }
        else if (cMELRADEX.cMELRADEXLog.LogIsActive)
            cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Timed out on Mutex {0}, LockId={1:n0}, Timeout={2:n0}ms", m_MutexName, m_LockId, stopwatchWait == null ? 0d : stopwatchWait.Elapsed.TotalMilliseconds) + AddCaller(), true, true);

        return waitResult;
    }

    /// <summary>
    /// Same as WaitOne(int), except exitContext goes only to the blocking wait; the zero-timeout
    /// tries do not use it.
    /// </summary>
    public bool WaitOne(int millisecondsTimeout, bool exitContext)
    {
        bool waitResult = false;
        int threadId = Thread.CurrentThread.ManagedThreadId;

        lock (m_Mutex)
        {
            if ((m_NestLevel > 0) & (m_MutexThreadId == threadId))
            {
                m_NestLevel += 1;
                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                    cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Locked Mutex {0}, LockId={1:n0}, NestLevel={2:n0}", m_MutexName, m_LockId, m_NestLevel) + AddCaller(), true, true);

                return true;
            }
        }

        if (millisecondsTimeout == 0 && !m_Mutex.WaitOne(0))
            return false;

        Stopwatch stopwatchWait = null;
        if (millisecondsTimeout == 0)
            waitResult = true;
        else if (!m_Mutex.WaitOne(0))
        {
            if (cMELRADEX.cMELRADEXLog.LogIsActive)
                cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Waiting for Mutex {0}, LockId={1:n0}", m_MutexName, m_LockId) + AddCaller(), true, true);
            stopwatchWait = Stopwatch.StartNew();
            waitResult = m_Mutex.WaitOne(millisecondsTimeout, exitContext);
            stopwatchWait.Stop();
        }
        else
            waitResult = true;

        if (waitResult)
        {
            lock (m_Mutex)
            {
                m_MutexThreadId = threadId;
                m_NestLevel += 1;
                if (m_NestLevel == 1)
                {
                    m_LockId += 1;
                    if (m_LockStopwatch is null)
                    {
                        m_LockStopwatch = new Stopwatch();
                        m_LockStopwatch.Start();
                    }
                    else
                        m_LockStopwatch.Restart();
                }

                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                    cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Locked Mutex {0}, LockId={1:n0}, LockWait={2}, NestLevel={3:n0}", m_MutexName, m_LockId, stopwatchWait == null ? "0.0ms" : MELRADEXBase.FormatDuration(stopwatchWait.Elapsed.TotalMilliseconds), m_NestLevel) + AddCaller(), true, true);
            }
        }
        else if (cMELRADEX.cMELRADEXLog.LogIsActive)
            cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Timed out on Mutex {0}, LockId={1:n0}, Timeout={2:n0}ms", m_MutexName, m_LockId, stopwatchWait == null ? 0d : stopwatchWait.Elapsed.TotalMilliseconds) + AddCaller(), true, true);

        return waitResult;
    }

    /// <summary>
    /// Same flow as WaitOne(int), with TimeSpan.Zero taking the place of 0 for the single
    /// non-blocking try.
    /// </summary>
    public bool WaitOne(TimeSpan timeout)
    {
        bool waitResult = false;
        int threadId = Thread.CurrentThread.ManagedThreadId;

        lock (m_Mutex)
        {
            if ((m_NestLevel > 0) & (m_MutexThreadId == threadId))
            {
                m_NestLevel += 1;
                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                    cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Locked Mutex {0}, LockId={1:n0}, NestLevel={2:n0}", m_MutexName, m_LockId, m_NestLevel) + AddCaller(), true, true);

                return true;
            }
        }

        if (timeout == TimeSpan.Zero && !m_Mutex.WaitOne(0))
            return false;

        Stopwatch stopwatchWait = null;
        if (timeout == TimeSpan.Zero)
            waitResult = true;
        else if (!m_Mutex.WaitOne(0))
        {
            if (cMELRADEX.cMELRADEXLog.LogIsActive)
                cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Waiting for Mutex {0}, LockId={1:n0}", m_MutexName, m_LockId) + AddCaller(), true, true);
            stopwatchWait = Stopwatch.StartNew();
            waitResult = m_Mutex.WaitOne(timeout);
            stopwatchWait.Stop();
        }
        else
            waitResult = true;

        if (waitResult)
        {
            lock (m_Mutex)
            {
                m_MutexThreadId = threadId;
                m_NestLevel += 1;
                if (m_NestLevel == 1)
                {
                    m_LockId += 1;
                    if (m_LockStopwatch is null)
                    {
                        m_LockStopwatch = new Stopwatch();
                        m_LockStopwatch.Start();
                    }
                    else
                        m_LockStopwatch.Restart();
                }

                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                    cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Locked Mutex {0}, LockId={1:n0}, LockWait={2}, NestLevel={3:n0}", m_MutexName, m_LockId, stopwatchWait == null ? "0.0ms" : MELRADEXBase.FormatDuration(stopwatchWait.Elapsed.TotalMilliseconds), m_NestLevel) + AddCaller(), true, true);
            }
        }
        else if (cMELRADEX.cMELRADEXLog.LogIsActive)
            cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Timed out on Mutex {0}, LockId={1:n0}, Timeout={2:n0}ms", m_MutexName, m_LockId, stopwatchWait == null ? 0d : stopwatchWait.Elapsed.TotalMilliseconds) + AddCaller(), true, true);

        return waitResult;
    }

    /// <summary>
    /// TimeSpan counterpart of WaitOne(int, bool); exitContext again reaches only the blocking
    /// wait.
    /// </summary>
    public bool WaitOne(TimeSpan timeout, bool exitContext)
    {
        bool waitResult = false;
        int threadId = Thread.CurrentThread.ManagedThreadId;

        lock (m_Mutex)
        {
            if ((m_NestLevel > 0) & (m_MutexThreadId == threadId))
            {
                m_NestLevel += 1;
                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                    cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Locked Mutex {0}, LockId={1:n0}, NestLevel={2:n0}", m_MutexName, m_LockId, m_NestLevel) + AddCaller(), true, true);
                return true;
            }
        }

        if (timeout == TimeSpan.Zero && !m_Mutex.WaitOne(0))
            return false;

        Stopwatch stopwatchWait = null;
        if (timeout == TimeSpan.Zero)
            waitResult = true;
        else if (!m_Mutex.WaitOne(0))
        {
            if (cMELRADEX.cMELRADEXLog.LogIsActive)
                cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Waiting for Mutex {0}, LockId={1:n0}", m_MutexName, m_LockId) + AddCaller(), true, true);
            stopwatchWait = Stopwatch.StartNew();
            waitResult = m_Mutex.WaitOne(timeout, exitContext);
            stopwatchWait.Stop();
        }
        else
            waitResult = true;

        if (waitResult)
        {
            lock (m_Mutex)
            {
                m_MutexThreadId = threadId;
                m_NestLevel += 1;
                if (m_NestLevel == 1)
                {
                    m_LockId += 1;
                    if (m_LockStopwatch is null)
                    {
                        m_LockStopwatch = new Stopwatch();
                        m_LockStopwatch.Start();
                    }
                    else
                        m_LockStopwatch.Restart();
                }

                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                    cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Locked Mutex {0}, LockId={1:n0}, LockWait={2}, NestLevel={3:n0}", m_MutexName, m_LockId, stopwatchWait == null ? "0.0ms" : MELRADEXBase.FormatDuration(stopwatchWait.Elapsed.TotalMilliseconds), m_NestLevel) + AddCaller(), true, true);
            }
        }
        else if (cMELRADEX.cMELRADEXLog.LogIsActive)
            cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Timed out on Mutex {0}, LockId={1:n0}, Timeout={2:n0}ms", m_MutexName, m_LockId, stopwatchWait == null ? 0d : stopwatchWait.Elapsed.TotalMilliseconds) + AddCaller(), true, true);

        return waitResult;
    }


    #region IDisposable Support

    private bool disposedValue = false;

    /// <summary>
    /// Stops the hold timer and disposes the OS mutex, then nulls both fields; a held mutex is not
    /// released here, and a second call does nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                if (m_LockStopwatch != null && m_LockStopwatch.IsRunning)
                {
                    m_LockStopwatch.Stop();
                    m_LockStopwatch = null;
                }

                // After this the field is null, so later WaitOne or ReleaseMutex calls reach lock
                // on a null reference.
                if (m_Mutex != null)
                {
                    m_Mutex.Dispose();
                    m_Mutex = null;
                }
            }
        }

        disposedValue = true;
    }

    public void Dispose()
    {
        // Do not change this code.  Put cleanup code in Dispose(disposing As Boolean) above.
        Dispose(true);
        // No finalizer is declared in this class; this still stops finalization for any derived
        // type that adds one.
        GC.SuppressFinalize(this);
    }
    #endregion

}
}
