/*
 * Exercises MyMonitor's per-id counters with xUnit. An uncontended entry counts a hit, an entry
 * that has to wait counts a wait and no hit, MarkPoint records either one directly, and Clear
 * zeroes them. Out-of-range ids make Enter throw IndexOutOfRangeException with the lock already
 * held. Dump is checked for the layout of the block it appends. A last test runs the example
 * program under mono and checks the block written when that process ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace MyMonitorTests
{
    // The counters are static, so each test uses its own sync ids.
    public class MyMonitorTests
    {
        [Fact]
        public void UncontendedEnterCountsHits()
        {
            object obj = new object();
            bool taken = false;
            MyMonitor.Enter(obj, 100);
            Assert.True(Monitor.IsEntered(obj));
            Monitor.Exit(obj);
            // The ref overload sets taken as well as holding the lock; both entries hit id 100, so
            // the hit count ends at 2.
            MyMonitor.Enter(obj, ref taken, 100);
            Assert.True(taken && Monitor.IsEntered(obj));
            Monitor.Exit(obj);
            Assert.Equal(2, MyMonitor.GetHitCount(100));
            Assert.Equal(0, MyMonitor.GetContendCount(100));
        }

        [Fact]
        public void ContendedEnterCountsAWait()
        {
            // Null means Enter threw nothing; the blocked entry is counted as exactly one wait and
            // not also as a hit.
            Assert.Null(EnterWhileHeld(200));
            Assert.Equal(0, MyMonitor.GetHitCount(200));
            Assert.Equal(1, MyMonitor.GetContendCount(200));
        }

        [Fact]
        public void OutOfRangeIdsThrowWithTheLockTaken()
        {
            MyMonitor.MarkPoint(300, false);
            MyMonitor.MarkPoint(300, true);
            Assert.Equal(1, MyMonitor.GetHitCount(300));
            Assert.Equal(1, MyMonitor.GetContendCount(300));
            // Both -1 and 0x10000 throw, while ids in the hundreds are accepted.
            Assert.Throws<IndexOutOfRangeException>(() => MyMonitor.MarkPoint(-1, false));
            Assert.Throws<IndexOutOfRangeException>(() => MyMonitor.MarkPoint(0x10000, true));

            object obj = new object();
            bool taken = false;
            // Enter throws for a bad id only after taking the lock, so the caller must still exit
            // it, as the next lines check.
            Assert.Throws<IndexOutOfRangeException>(() => MyMonitor.Enter(obj, ref taken, 0x10000));
            Assert.True(taken && Monitor.IsEntered(obj));
            Monitor.Exit(obj);
            Assert.IsType<IndexOutOfRangeException>(EnterWhileHeld(0x10000));
        }

        [Fact]
        public void ClearZeroesCounts()
        {
            MyMonitor.MarkPoint(400, false);
            MyMonitor.MarkPoint(400, true);
            MyMonitor.Clear();
            Assert.Equal(0, MyMonitor.GetHitCount(400) + MyMonitor.GetContendCount(400));
        }

        [Fact]
        public void DumpAppendsABlock()
        {
            string file = Path.GetTempFileName();
            // GetTempFileName creates the file, so it is deleted to let Dump start a new one.
            File.Delete(file);
            MyMonitor.MarkPoint(500, false);
            MyMonitor.MarkPoint(500, false);
            MyMonitor.MarkPoint(501, true);
            MyMonitor.Dump(file);
            string[] lines = File.ReadAllLines(file);
            Assert.Equal(new[] { "~", "A", "C", "D", "T", "M", "O", "P", "SP" }, lines.Take(9).Select(l => l.Split('|')[0]));
            Assert.Equal("T|" + MyMonitor.GetCoverTag(), lines[4]);
            // Id lines read id|hits|waits: 500 was marked twice as a hit, and 501 once as a wait.
            Assert.Contains("500|2|0", lines);
            Assert.Contains("501|0|1", lines);
            Assert.DoesNotContain(lines, l => l.StartsWith("502|"));
            Assert.Equal("~|E|~", lines.Last());

            // No counts changed between the dumps, so the second block has the same length as the
            // first and begins with the same line.
            MyMonitor.Dump(file);
            string[] both = File.ReadAllLines(file);
            File.Delete(file);
            Assert.Equal(2 * lines.Length, both.Length);
            Assert.Equal(lines[0], both[lines.Length]);
        }

        [Fact]
        public void ProcessEndAppendsTheDump()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(Example.Program).Assembly.Location + "\"");
            start.WorkingDirectory = dir;
            start.UseShellExecute = false;
            using (Process example = Process.Start(start))
            {
                example.WaitForExit();
            }
            // The dump name is relative, so the file lands in the fresh working directory given to
            // the process.
            string[] lines = File.ReadAllLines(Path.Combine(dir, MyMonitor.GetCoverFile()));
            Directory.Delete(dir, true);
            Assert.Equal(new[] { "~|B3|~", "~|E|~" }, lines.Where(l => l.StartsWith("~")));
            long[] shared = lines.Single(l => l.StartsWith(Example.Program.SharedId + "|")).Split('|').Select(long.Parse).ToArray();
            // Each of the 2 × 10000 shared entries counts once, as a hit or as a wait, so the two
            // sum to 20000 however scheduling splits them.
            Assert.Equal(2 * Example.Program.Rounds, shared[1] + shared[2]);
            Assert.Contains(Example.Program.SingleId + "|1|0", lines);
        }

        // Enters on another thread while this one holds the lock; returns what Enter threw, after
        // checking that the lock was taken all the same.
        private static Exception EnterWhileHeld(int id)
        {
            object obj = new object();
            bool taken = false;
            bool entered = false;
            Exception error = null;
            Thread waiter = new Thread(() =>
            {
                error = Record.Exception(() => MyMonitor.Enter(obj, ref taken, id));
                entered = Monitor.IsEntered(obj);
                if (entered)
                {
                    Monitor.Exit(obj);
                }
            });
            lock (obj)
            {
                waiter.Start();
                // Wait until the waiter blocks on the held lock; releasing any earlier could let
                // its entry go through uncontended.
                while ((waiter.ThreadState & System.Threading.ThreadState.WaitSleepJoin) == 0)
                {
                    Thread.Sleep(10);
                }
            }
            waiter.Join();
            Assert.True(taken && entered);
            return error;
        }
    }
}
