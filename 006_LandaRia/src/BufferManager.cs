using System;
using System.Collections.Generic;
using System.Linq;

namespace LandaRia
{
    /// <summary>
    /// Helper class to manage Byte Array buffers to reduce fragmentation
    /// </summary>
    public class BufferManager
    {
        /// <summary>
        /// Requests below this size are allocated directly and never pooled, and released buffers
        /// below it are not kept.
        /// </summary>
        private static int m_MinBuffsizeToPool = 1024 * 16; // Min. buffer size to pool = 16KB

        /// <summary>
        /// A pooled array together with the time after which PurgeExpiredBuffers may drop it.
        /// </summary>
        private class BufferDefn
        {
            public DateTime Expiration;
            public Byte[] Bytes;
        }
        private static LinkedList<BufferDefn> m_BufferList = new LinkedList<BufferDefn>();
        /// <summary>
        /// Total bytes held in m_BufferList. It is only changed while m_BufferList is locked.
        /// </summary>
        internal static long BytesInBufferList;

        /// <summary>
        /// The earliest Expiration of any pooled buffer, or DBDateMax when the pool is empty.
        /// </summary>
        private static DateTime m_NextExpire = MELRADEXBase.DBDateMax;

        /// <summary>
        /// Get an existing buffer or create a new one of sufficient size.
        /// </summary>
        /// <param name="BytesNeeded"></param>
        /// <param name="ExactSize">Return a buffer of the exact size requested, set to TRUE when the memory footprint
        /// must be kept minimized or the buffer may be kept for a long time by the caller. 
        /// </param>
        /// <returns></returns>
        public static Byte[] GetBuffer(int BytesNeeded, bool ExactSize = false)
        {
            Byte[] Ret = null;

            // Zero or negative requests get an empty array and never touch the pool.
            if (BytesNeeded <= 0)
            {
                Ret = new Byte[0];
                return Ret;
            }

            // For smaller (non pooled) blocks, simply allocate a new block.
            if (BytesNeeded < m_MinBuffsizeToPool)
            {
                Ret = new Byte[BytesNeeded];
                if (MELRADEXBaseSource.IsMELRADEXCommonInitialized)
                {
                    if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    {
                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(
                            $"GetBuffer created non-pooled buffer with Bytes={Ret.Length:n0}", true, true);
                    }
                }
                return Ret;
            }

            // Add an 64KB buffer to requested length to allow for small buffer length changes
            int HighRange = BytesNeeded + (1024 * 64);

            // A non-exact request accepts a pooled buffer up to 64KB longer than needed. For
            // example, 100,000 bytes accepts lengths from 100,000 to 165,536. A new non-exact
            // buffer is rounded up to a multiple of 65,536, so 100,000 gets 131,072.
            lock (m_BufferList)
            {
                BufferDefn Buff = null;

                // Find a buffer in the queue of sufficient size
                foreach (var item in m_BufferList)
                {
                    // An exact length match ends the search at once. Otherwise the shortest buffer
                    // within range is kept.
                    if (item.Bytes.Length >= BytesNeeded)
                    {
                        if (item.Bytes.Length == BytesNeeded)
                        {
                            // The right length was found
                            Buff = item;
                            break;
                        }
                        else if (!ExactSize)
                        {
                            // A buffer is found that is too long, but maybe its length is in the buffer range
                            if (item.Bytes.Length <= HighRange)
                            {
                                // A suitable buffer with the shortest length found so far
                                if (Buff == null || item.Bytes.Length < Buff.Bytes.Length)
                                {
                                    Buff = item;
                                }
                            }
                        }
                    }
                }

                if (Buff != null)
                {
                    // The buffer leaves the pool before it is returned, so two callers never get
                    // the same array. Its old contents are not cleared.
                    m_BufferList.Remove(Buff);
                    Ret = Buff.Bytes;
                    // BytesInBufferList must always equal the sum of the pooled lengths, so every
                    // add and remove changes it under this lock.
                    BytesInBufferList -= Ret.Length;

                    if (MELRADEXBaseSource.IsMELRADEXCommonInitialized)
                    {
                        if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                        {
                            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(
                                $"GetBuffer re-using buffer with Bytes={Buff.Bytes.Length:n0}, BytesNeeded={BytesNeeded:n0}, Pool Count={m_BufferList.Count:n0}, Pool Bytes={BytesInBufferList:n0}",
                                true, true);
                        }
                    }
                }
                else
                {
                    // No existing buffer was found. Create a new one
                    if (ExactSize)
                    {
                        // Return a buffer of size ByteCount
                        Ret = new Byte[BytesNeeded];
                    }
                    else
                    {
                        // Return a buffer of size ByteCount rounded up to the nearest 64KB
                        Ret = new Byte[((BytesNeeded + (1024 * 64)) - 1) >> 16 << 16];
                    }
                    if (MELRADEXBaseSource.IsMELRADEXCommonInitialized)
                    {
                        if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                        {
                            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(
                                $"GetBuffer created new buffer. Bytes={Ret.Length:n0}, BytesNeeded={BytesNeeded:n0}, Pool Count={m_BufferList.Count:n0}, Pool Bytes={BytesInBufferList:n0}",
                                true, true);
                        }
                    }
                }

                // Purge expired buffers at the end of the method to optimize buffer handling
                PurgeExpiredBuffers();

            }   // End Lock

            // Unless ExactSize is set, the array may be longer than BytesNeeded, so callers must
            // track their own length.
            return Ret;
        }

        /// <summary>
        /// Release a buffer or close to top clear up the buffer list.
        /// </summary>
        /// <param name="Buffer"></param>
        public static void ReleaseBuffer(ref Byte[] Buffer)
        {
            // A null buffer is ignored, so releasing twice through the same reference does
            // nothing.
            if (Buffer == null) { return; }

            lock (m_BufferList)
            {
                // If buffer is small or exceeds the max. retained size, just release the buffer
                if ((Buffer.Length < m_MinBuffsizeToPool) ||
                    ((m_BufferList.Count >= 50 && Buffer.Length < 256 * 1024)))
                {
                    if (MELRADEXBaseSource.IsMELRADEXCommonInitialized)
                    {
                        if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                        {
                            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(
                                $"ReleaseBuffer released non-pooled buffer with Bytes={Buffer.Length:n0}", true, true);
                        }
                    }
                    // The caller's reference is cleared to show the buffer is no longer theirs to
                    // use.
                    Buffer = null;
                    return;
                }

                var Buff = new BufferDefn();
                Buff.Bytes = Buffer;
                // A pooled buffer is dropped about one minute after its release if nobody takes
                // it.
                Buff.Expiration = DateTime.UtcNow.AddMinutes(1);

                // The total is raised before the log call so the log shows the new pool size. The
                // buffer is not in the list yet, hence Count + 1 in the message.
                BytesInBufferList += Buff.Bytes.Count();

                if (MELRADEXBaseSource.IsMELRADEXCommonInitialized)
                {
                    if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    {
                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(
                            $"ReleaseBuffer Bytes={Buff.Bytes.Length:n0}, Pool Count={m_BufferList.Count + 1:n0}, Pool Bytes={BytesInBufferList:n0}",
                            true, true);
                    }
                }

                // Update Min. Expiration time for all buffers
                if (Buff.Expiration < m_NextExpire) { m_NextExpire = Buff.Expiration; }

                // Add buffer at the top after updating counters
                m_BufferList.AddFirst(Buff);

                // Find last old buffer and release it to keep the number of retained buffers <= 50
                if (m_BufferList.Count > 50)
                {
                    // New buffers are added with AddFirst, so Last is the oldest one released and
                    // the one dropped to keep the count at 50.
                    LinkedListNode<BufferDefn> lnode = m_BufferList.Last;
                    m_BufferList.Remove(lnode);
                    BytesInBufferList -= lnode.Value.Bytes.Length;
                    if (MELRADEXBaseSource.IsMELRADEXCommonInitialized)
                    {
                        if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                        {
                            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(
                                $"Released old buffer. Bytes={lnode.Value.Bytes.Length:n0}, Pool Count={m_BufferList.Count:n0}, Pool Bytes={BytesInBufferList:n0}",
                                true, true);
                        }
                    }

                    // The node is already out of the list. Clearing Bytes drops the pool's last
                    // reference to the array.
                    lnode.Value.Bytes = null;
                }

                // Clearing the caller's reference leaves the pool as the only holder of the array.
                Buffer = null;

                // Purge expired buffers to maintain performance
                PurgeExpiredBuffers();

            }   // End Lock
        }

        /// <summary>
        /// Name: PurgeExpiredBuffers
        /// Parameters: None
        /// Description: Purge expired buffers (if any).
        /// When a expired buffer is found, nullify it and keep going, updating m_NextExpire
        /// with the earliest expiration of the remaining buffers.
        ///
        /// </summary>
        public static void PurgeExpiredBuffers()
        {
            lock (m_BufferList)
            {
                // m_NextExpire stays at MELRADEXBase.DBDateMax while nothing is pooled, so this
                // check lets most calls return without walking the list.
                if (DateTime.UtcNow >= m_NextExpire)
                {
                    // Keep the deadline that fired, then reset m_NextExpire so the walk below can
                    // rebuild it from the buffers that survive. If every buffer is removed, it
                    // stays at DBDateMax.
                    DateTime Expiraton = m_NextExpire;
                    m_NextExpire = MELRADEXBase.DBDateMax;

                    if (m_BufferList.Count > 0)
                    {
                        LinkedListNode<BufferDefn> lnode = m_BufferList.First;

                        do
                        {
                            // If buffer is found with expiration date equal to m_NextExpire then delete it.
                            // We already found the earliest buffer overall to expire and can now explore the
                            // rest of the list to delete all other expired buffers

                            if (lnode.Value.Expiration <= Expiraton)
                            {
                                // Step to the next node before removing this one, because Remove
                                // detaches the node and its Next is null afterwards.
                                LinkedListNode<BufferDefn> lnode1 = lnode;
                                lnode = lnode.Next;
                                m_BufferList.Remove(lnode1);
                                BytesInBufferList -= lnode1.Value.Bytes.Length;
                                if (MELRADEXBaseSource.IsMELRADEXCommonInitialized)
                                {
                                    if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                                    {
                                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(
                                            $"PurgeExpiredBuffers released old buffer. Bytes={lnode1.Value.Bytes.Length:n0}, Pool Count={m_BufferList.Count:n0}, Pool Bytes={BytesInBufferList:n0}",
                                            true, true);
                                    }
                                }

                                // Same as in ReleaseBuffer: the removed entry no longer holds the
                                // array.
                                lnode1.Value.Bytes = null;
                            }
                            else
                            {
                                // No matching buffer found yet. Update m_NextExpire if it is before current value
                                if (lnode.Value.Expiration < m_NextExpire) { m_NextExpire = lnode.Value.Expiration; }
                                lnode = lnode.Next;
                            }
                        }
                        while (lnode != null);
                    }
                }
            }
        }

    }   // End Class BufferManager
}
