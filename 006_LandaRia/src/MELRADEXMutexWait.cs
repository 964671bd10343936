/*
 * Takes a mutex in its constructor and releases it in Dispose, so that a using block holds either
 * a plain Mutex or a MELRADEXMutexTraced for its scope. The constructor waits with no time limit.
 * Because Mutex ownership belongs to a thread, Dispose has to run on the thread that constructed
 * the object.
 */
using static MELRADEXBaseSource;
using System;

using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace LandaRia
{
public class MELRADEXMutexWait : IDisposable
{
    private Mutex m_Mutex;
    private MELRADEXMutexTraced m_MutexTraced;

    public MELRADEXMutexWait(Mutex Mutex)
    {
        m_Mutex = Mutex;
        // A null argument acquires nothing, and Dispose then releases nothing.
        if (m_Mutex != null)
        {
            m_Mutex.WaitOne();
        }
    }

    public MELRADEXMutexWait(MELRADEXMutexTraced Mutex)
    {
        m_MutexTraced = Mutex;
        if (m_MutexTraced is object)
        {
            m_MutexTraced.WaitOne();
        }
    }


    #region IDisposable Support

    private bool disposedValue = false;

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                // Release failures, such as releasing from a non-owning thread, are logged at
                // trace severity and swallowed, so leaving the using block never throws for them.
                try
                {
                    if (m_Mutex != null)
                    {
                        m_Mutex.ReleaseMutex();
                        m_Mutex = null;
                    }

                    if (m_MutexTraced != null)
                    {
                        m_MutexTraced.ReleaseMutex();
                        m_MutexTraced = null;
                    }
                }
                catch (Exception ex)
                {
                    cMELRADEX.MELRADEX_ErrAttach(0, "Ignoring mutex release error. ", false, -1, false, MELRADEXBase.EventSeverity.Event_Trace, MELRADEXBase.EventCategory.None, ex, "");
                }
            }
        }

        disposedValue = true;
    }

    public void Dispose()
    {
        // Do not change this code.  Put cleanup code in Dispose(disposing As Boolean) above.
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
}
