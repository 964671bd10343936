using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;

namespace LandaRia
{
    /// <summary>
    /// The queued writer of a MELRADEXLog trace file. WriteLine queues a line and returns; one
    /// background thread writes the queue to the file in order. While more lines wait than
    /// MaxQueuedLines, s_MsgsCanBeQueued is reset so that loggers wait before they add more.
    /// </summary>
    internal sealed class LogWriter : IDisposable
    {
        private const int MaxQueuedLines = 10000;
        private static readonly ManualResetEvent s_QueueOpen = new ManualResetEvent(true);
        public static WaitHandle s_MsgsCanBeQueued => s_QueueOpen;

        private readonly BlockingCollection<string> m_Queue = new BlockingCollection<string>();
        private readonly Thread m_WriterThread;
        private StreamWriter m_Writer;
        private int m_Busy;

        public LogWriter(string Path, MELRADEXLog Log)
        {
            m_Writer = OpenFile(Path);
            m_WriterThread = new Thread(WriteQueuedLines) { IsBackground = true, Name = "LogWriter" };
            m_WriterThread.Start();
        }

        private static StreamWriter OpenFile(string Path)
        {
            string Folder = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(Folder))
                Directory.CreateDirectory(Folder);
            return new StreamWriter(new FileStream(Path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8);
        }

        public bool MsgQueueIsEmpty => m_Queue.Count == 0 && Volatile.Read(ref m_Busy) == 0;

        public void WriteLine(string Line)
        {
            m_Queue.Add(Line);
            if (m_Queue.Count > MaxQueuedLines)
                s_QueueOpen.Reset();
        }

        /// <summary>
        /// Lines queued before the call go to the current file; lines after it to NewPath.
        /// </summary>
        public void SplitTrace(string NewPath)
        {
            m_Queue.Add("\0" + NewPath);
        }

        private void WriteQueuedLines()
        {
            foreach (string Line in m_Queue.GetConsumingEnumerable())
            {
                Volatile.Write(ref m_Busy, 1);
                try
                {
                    if (Line?.Length > 0 && Line[0] == '\0')
                    {
                        m_Writer.Dispose();
                        m_Writer = OpenFile(Line.Substring(1));
                    }
                    else
                    {
                        m_Writer.WriteLine(Line);
                        if (m_Queue.Count == 0)
                            m_Writer.Flush();
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("LogWriter: " + ex.Message);
                }
                finally
                {
                    Volatile.Write(ref m_Busy, 0);
                    if (m_Queue.Count <= MaxQueuedLines / 2)
                        s_QueueOpen.Set();
                }
            }
        }

        public void Dispose()
        {
            m_Queue.CompleteAdding();
            m_WriterThread.Join();
            m_Writer.Dispose();
            m_Queue.Dispose();
            s_QueueOpen.Set();
        }
    }
}
