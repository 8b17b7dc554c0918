using System;
using System.Threading;
using System.IO;

namespace System.Threading
{
    public class MyMonitor
    {
        private static readonly string CoverTag = "CC_COVER_TAG_CC";	// do not modify this line
        /// <summary>
        /// Both arrays are indexed by the same sync id and always have the same length, which Clear
        /// and Dump rely on.
        /// </summary>
        private static long[] mHitCount = new long[0x10000];
        private static long[] mContendCount = new long[0x10000];
        private static MyMonitor sInstance = new MyMonitor();
        private static DateTime sTime = DateTime.Now;
        private const int ByteSize = 0x80000;   //512K

        /// <summary>
        /// Get the name of the dump file for the current cover tag and machine.
        /// </summary>
        /// <returns>the file name of the dump file.</returns>
        public static string GetCoverFile()
        {
            return string.Concat("cc.cov.", CoverTag, ".", Environment.MachineName, ".txt");
        }

        /// <summary>
        /// Finalize data, pay attention!
        /// </summary>
        ~MyMonitor()
        {
            try
            {
                // The finalizer of the single static instance appends the dump when that object is
                // finalized, which is expected at process end; exceptions are caught because an
                // exception escaping a finalizer would end the process.
                Dump(GetCoverFile());
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("~MyMonitor:Catch(" + ex.Message + ")");
                Console.Error.WriteLine(ex);
            }
        }

        /// <summary>
        /// Clear data.
        /// </summary>
        public static void Clear()
        {
            for (int i = 0; i < mHitCount.Length; i++)
            {
                mHitCount[i] = mContendCount[i] = 0;
            }
        }

        /// <summary>
        /// Get compile-time CoverTag
        /// </summary>
        /// <returns></returns>
        public static string GetCoverTag()
        {
            return CoverTag;
        }

        /// <summary>
        /// Get a 'syncId' corresponding the synchronization contention count.
        /// </summary>
        /// <param name="syncId">* syncId must be lower than 0x10000</param>
        /// <returns>the count of waits with the 'syncId'</returns>
        public static long GetContendCount(int syncId)
        {
            return mContendCount[syncId];
        }

        /// <summary>
        /// Get a 'syncId' corresponding the synchronization content count.
        /// </summary>
        /// <param name="syncId">* syncId must be lower than 0x10000</param>
        /// <returns>the count acquired with the 'syncId'</returns>
        public static long GetHitCount(int syncId)
        {
            return mHitCount[syncId];
        }

        /// <summary>
        /// Mark point for code coverage.
        /// </summary>
        /// <param name="syncId">the id numbered for each try count at static memory</param>
        /// <param name="didWait">type of to mark</param>
        public static void MarkPoint(int syncId, bool didWait)
        {
            if (didWait)
            {
                // Interlocked keeps counts exact when several threads mark the same id at once;
                // ids outside 0 to 0xFFFF throw IndexOutOfRangeException.
                Interlocked.Increment(ref mContendCount[syncId]);
            }
            else
            {
                Interlocked.Increment(ref mHitCount[syncId]);
            }
        }

        /// <summary>
        /// This method try to acquire obj. This method can not parameterized by 'ref' simply.
        /// </summary>
        /// <param name="obj">taget to lock</param>
        /// <param name="id">the id numbered for each try count at static memory</param>
        public static void Enter(object obj, int id)
        {
            bool didAquire = false;
            Enter(obj, ref didAquire, id);
        }

        public static void Enter(object obj, ref bool didAquire, int id)
        {
            // TryEnter first so that an uncontended acquisition is counted as a hit; only when it
            // fails does the call block, and that acquisition is counted as a wait instead.
            didAquire = Monitor.TryEnter(obj);

            if (didAquire)
            {
                MarkPoint(id, false);
            }
            else
            {
                // going on waiting...
                Monitor.Enter(obj);
                // didAquire is set before MarkPoint so a caller holding the ref flag sees the lock
                // as held even if counting throws an out-of-range id.
                didAquire = true;
                MarkPoint(id, true);
            }
        }

        /// <summary>
        /// This method write code coverage to the file.
        /// </summary>
        /// <param name="file">the path of dump file.</param>
        public static void Dump(string file)
        {
            // The file is opened for append, so each run adds a new block after earlier ones.
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(file, true))
            {
                //  write header.
		sw.WriteLine("~|B3|~");
                sw.WriteLine("A|" + System.Reflection.Assembly.GetEntryAssembly().Location);
                sw.WriteLine("C|" + Environment.CommandLine);
                // The start time is taken when the class is initialized, not when the dump is
                // written.
                sw.WriteLine("D|" + sTime.ToString("yyyyMMdd`HHmmss"));
                sw.WriteLine("T|" + CoverTag);
                sw.WriteLine("M|" + Environment.MachineName);
                sw.WriteLine("O|" + Environment.OSVersion);
                sw.WriteLine("P|" + Environment.ProcessorCount);
                sw.WriteLine("SP|");

                //  write counters.
                for (int i = 0; i < mHitCount.Length; i++)
                {
                    // Only ids with a nonzero count are written, so a file from an untouched run
                    // has a header and footer and no counter lines.
                    if (mHitCount[i] != 0 || mContendCount[i] != 0)
                    {
                        // Each counter line reads id|hits|waits, for example 42|10|3.
                        sw.WriteLine(i + "|" + mHitCount[i] + "|" + mContendCount[i]);
                    }
                }
                //  write footer.
                sw.WriteLine("~|E|~");
            }
        }

    }
}
