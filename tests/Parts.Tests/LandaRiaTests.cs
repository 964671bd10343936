using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LandaRia;
using Xunit;

namespace Parts.Tests
{
    public class LandaRiaTests
    {
        [Fact]
        public void SignatureCheckRefusesThisBuild()
        {
            Assert.NotNull(Core.Instance);
            Assert.NotNull(Core.SignatureRefusal);
        }

        [Fact]
        public void TraceLogWritesInsertedMessagesToItsFile()
        {
            // The log takes only Windows folders; here "C:\…\" is a plain name in the current folder.
            string Folder = @"C:\LogTest" + Guid.NewGuid().ToString("N") + @"\";
            MELRADEXLog Log = Core.Instance.cMELRADEXLog;
            Log.LogFolder = Folder;
            Assert.True(Log.LogStart());
            Log.InsertMsg("first message of the test");
            Log.InsertMsg("second message of the test");
            // Another task's buffered lines are written when the log stops.
            Thread Other = new Thread(() => { Log.BufferedLinesMax = 100; Log.InsertMsg("buffered message of another task"); });
            using (ExecutionContext.SuppressFlow())
            {
                Other.Start();
            }
            Other.Join();
            Log.LogStop();
            string LogFile = Assert.Single(Directory.GetFiles(".", "*" + Folder.Substring(3) + "*"));
            string Text = File.ReadAllText(LogFile);
            File.Delete(LogFile);
            Directory.Delete(Folder);
            Assert.Contains("first message of the test", Text);
            Assert.Contains("second message of the test", Text);
            Assert.Contains("buffered message of another task", Text);
        }

        [Fact]
        public void TasksWithOneLogTaskIdShareItsLog()
        {
            MELRADEXBase cMELRADEX = Core.Instance;
            string Id = "Shared" + Guid.NewGuid().ToString("N");
            // Both tasks take the id before either of them logs.
            Barrier BothSet = new Barrier(2);
            MELRADEXLog[] Logs = new MELRADEXLog[2];
            Thread[] Tasks = Enumerable.Range(0, 2).Select(i => new Thread(() => { cMELRADEX.LogTaskId = Id; BothSet.SignalAndWait(); Logs[i] = cMELRADEX.cMELRADEXLog; })).ToArray();
            using (ExecutionContext.SuppressFlow())
            {
                foreach (Thread Task in Tasks)
                {
                    Task.Start();
                }
            }
            foreach (Thread Task in Tasks)
            {
                Task.Join();
            }
            Assert.Same(Logs[0], Logs[1]);
        }

        [Fact]
        public void ErrAttachAndErrRaiseGiveTheRecordedError()
        {
            MELRADEXBase cMELRADEX = Core.Instance;
            cMELRADEX.MELRADEX_ErrAttach(1234, "Disk is full.", false, -1, false, MELRADEXBase.EventSeverity.Event_JobFail, MELRADEXBase.EventCategory.DiskFull);
            MELRADEXException Raised = Assert.Throws<MELRADEXException>(() => cMELRADEX.MELRADEX_ErrRaise());
            Assert.Equal(1234, Raised.ErrNumber);
            Assert.Equal(MELRADEXBase.EventSeverity.Event_JobFail, Raised.EventSeverity);
            Assert.Equal(MELRADEXBase.EventCategory.DiskFull, Raised.EventCategory);
            Assert.StartsWith("Disk is full.", Raised.Message);

            // A DLL error code becomes a negative number, and an exception without severity a warning.
            MELRADEXException Wrapped = Assert.Throws<MELRADEXException>(() =>
                cMELRADEX.MELRADEX_ErrAttach(0, "Open failed.", true, 5, false, MELRADEXBase.EventSeverity.Event_None, MELRADEXBase.EventCategory.None, new IOException("locked")));
            Assert.Equal(-5, Wrapped.ErrNumber);
            Assert.Equal(MELRADEXBase.EventSeverity.Event_Warning, Wrapped.EventSeverity);
            Assert.Contains("IOException: locked", Wrapped.Message);

            // AddToSaved extends the stored error.
            MELRADEXException Added = Assert.Throws<MELRADEXException>(() =>
                cMELRADEX.MELRADEX_ErrAttach(0, "Retry failed.", true, -1, true));
            Assert.Same(Wrapped, Added);
            Assert.EndsWith("Retry failed.", Added.Message);
        }

        private static void AssertSecondHolderWaits(Action Enter, Action Exit)
        {
            Enter();
            Task Second = Task.Run(() => { Enter(); Exit(); });
            Assert.False(Second.Wait(200));
            Exit();
            Assert.True(Second.Wait(5000));
        }

        [Fact]
        public void LocksKeepASecondHolderOutUntilRelease()
        {
            _ = Core.Instance;
            MELRADEXMutexTraced Traced = new MELRADEXMutexTraced("test");
            AssertSecondHolderWaits(() => Traced.WaitOne(), () => Traced.ReleaseMutex());

            Mutex Plain = new Mutex();
            ThreadLocal<MELRADEXMutexWait> Held = new ThreadLocal<MELRADEXMutexWait>();
            AssertSecondHolderWaits(() => Held.Value = new MELRADEXMutexWait(Plain), () => Held.Value.Dispose());

            using MELRADEXSemaphoreSlimTraced Semaphore = new MELRADEXSemaphoreSlimTraced("test", 1);
            AssertSecondHolderWaits(() => Semaphore.Wait(), () => Semaphore.Release());

            MELRADEXFifoLock Fifo = new MELRADEXFifoLock();
            ThreadLocal<MELRADEXFifoLockWait> FifoHeld = new ThreadLocal<MELRADEXFifoLockWait>();
            AssertSecondHolderWaits(() => FifoHeld.Value = MELRADEXFifoLockWait.CreateWriteLock(Fifo), () => FifoHeld.Value.Dispose());
            // Readers share the lock; a writer waits for them.
            using (MELRADEXFifoLockWait.CreateReadLock(Fifo))
            {
                Assert.True(Task.Run(() => MELRADEXFifoLockWait.CreateReadLock(Fifo).Dispose()).Wait(5000));
                Assert.False(Task.Run(() => MELRADEXFifoLockWait.CreateWriteLock(Fifo).Dispose()).Wait(200));
            }
            // The upgradeable holder takes the write lock ahead of a writer that waits for it.
            Assert.True(Task.Run(() =>
            {
                using (MELRADEXFifoLockWait.CreateUpgradeableReadLock(Fifo))
                {
                    Task Writer = Task.Run(() => MELRADEXFifoLockWait.CreateWriteLock(Fifo).Dispose());
                    Thread.Sleep(200);
                    MELRADEXFifoLockWait.CreateWriteLock(Fifo).Dispose();
                }
            }).Wait(5000));
        }

        [Fact]
        public void BufferManagerHandsBackAReturnedBuffer()
        {
            _ = Core.Instance;
            byte[] Buffer = BufferManager.GetBuffer(1024 * 1024);
            byte[] Returned = Buffer;
            BufferManager.ReleaseBuffer(ref Buffer);
            Assert.Null(Buffer);
            Assert.Same(Returned, BufferManager.GetBuffer(1024 * 1024));
        }

        [Fact]
        public async Task ExtensionsWaitSearchAndQueryFolders()
        {
            ManualResetEvent Event = new ManualResetEvent(false);
            Task<bool> Wait = Event.WaitOneAsync(5000);
            Assert.False(Wait.IsCompleted);
            Event.Set();
            Assert.True(await Wait);
            Assert.False(await new ManualResetEvent(false).WaitOneAsync(50));

            List<int> Keys = new List<int> { 10, 20, 30 };
            Assert.Equal(1, Keys.IndexOfFirstKeyGreaterOrEqual(15, Comparer<int>.Default));
            Assert.Equal(-1, Keys.IndexOfFirstKeyGreaterOrEqual(31, Comparer<int>.Default));
            Assert.Equal(1, Keys.IndexOfLastKeyLessOrEqual(25, Comparer<int>.Default));

            SortedList<string, string> Folders = new SortedList<string, string>(StringComparer.Ordinal)
            {
                { @"\", "root" }, { @"\BOB\", "bob" }, { @"\BOB\BOBBY.TXT", "bobby" }, { @"\BOX\", "box" },
            };
            Assert.Equal(new[] { "bob", "bobby" }, Folders.ChildList(@"\BOB\"));
            Assert.Equal(new[] { "bob", "root" }, Folders.ParentFolderList(@"\BOB\BOBBY.TXT"));
        }

        [Fact]
        public void PathByteCountDurationAndStringHelpers()
        {
            MELRADEXBase cMELRADEX = Core.Instance;
            Assert.Equal(@"C:\a", cMELRADEX.MELRADEX_GetDirFromPath(@"C:\a\b.txt"));
            Assert.Equal(@"\\server\share\", cMELRADEX.MELRADEX_GetDirFromPath(@"\\server\share\f.txt", true));
            Assert.Equal("b", cMELRADEX.MELRADEX_GetFileFromPath(@"C:\a\b\"));
            Assert.Equal("", cMELRADEX.MELRADEX_GetFileFromPath(@"C:\"));

            Assert.Equal("2KB", MELRADEXBase.FormatByteCount(1536));
            Assert.Equal(2.9.ToString("n1") + "MB", MELRADEXBase.FormatByteCount(3000000));
            Assert.Equal("", MELRADEXBase.FormatByteCount(5, IsDir: true));

            Assert.Equal(125.5.ToString("n3") + "ms", MELRADEXBase.FormatDuration(125.5));
            Assert.Equal("00:00:02.5000000", MELRADEXBase.FormatDuration(TimeSpan.FromMilliseconds(2500)));

            Assert.Equal("bcd", MELRADEXBase.Mid("abcdef", 2, 3));
            Assert.Equal("ab", MELRADEXBase.Left("abcdef", 2));
            Assert.Equal("ef", MELRADEXBase.Right("abcdef", 2));
            Assert.Equal("f() g()", MELRADEXBase.MELRADEX_RemoveStringsInParens("f(int x) g(y)"));

            Assert.Equal(1230m, cMELRADEX.MELRADEX_Round(1234m, -1));
            // A multi-string buffer's size is in bytes: a string running past it is not read.
            IntPtr Native = Marshal.StringToHGlobalUni("a\0bc\0\0\0\0");
            Assert.Equal(new[] { "a" }, cMELRADEX.MELRADEX_MarshalMultiString(Native, 8));
            Marshal.FreeHGlobal(Native);
            // The version bytes are read as one big-endian number, and the caller's array stays as it was.
            byte[] Version = { 0, 0, 1, 2 };
            Assert.Equal(258, MELRADEXBase.ConvertBytesToInt(Version));
            Assert.Equal(258, MELRADEXBase.ConvertBytesToInt(Version));
        }
    }
}
