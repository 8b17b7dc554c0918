/*
 * Runs two threads that each take the shared lock Rounds times through MyMonitor.Enter, then takes
 * the single lock once on the main thread. It then prints the hit and wait counts for both sync
 * ids and the dump file name. Locks are entered through MyMonitor but released with Monitor.Exit
 * directly.
 */
using System;
using System.Threading;

namespace Example
{
    /// <summary>
    /// Does what a program whose lock statements were rewritten does: two threads share lock site 1,
    /// and lock site 2 is taken once with no one else around.
    /// </summary>
    public static class Program
    {
        public const int SharedId = 1;
        public const int SingleId = 2;
        public const int Rounds = 10000;

        private static readonly object sShared = new object();
        private static readonly object sSingle = new object();

        public static void Main()
        {
            Thread first = new Thread(Work);
            Thread second = new Thread(Work);
            first.Start();
            second.Start();
            // Both joins come before the printouts, so the shared id's counts cover all 2 × 10000
            // entries.
            first.Join();
            second.Join();

            MyMonitor.Enter(sSingle, SingleId);
            Monitor.Exit(sSingle);

            Console.WriteLine("id " + SharedId + ": hits " + MyMonitor.GetHitCount(SharedId) + ", waits " + MyMonitor.GetContendCount(SharedId));
            Console.WriteLine("id " + SingleId + ": hits " + MyMonitor.GetHitCount(SingleId) + ", waits " + MyMonitor.GetContendCount(SingleId));
            Console.WriteLine("dump file: " + MyMonitor.GetCoverFile());
        }

        private static void Work()
        {
            for (int i = 0; i < Rounds; i++)
            {
                bool taken = false;
                try
                {
                    // Exit only when taken is set: Enter can throw after it has acquired the lock,
                    // and this finally must still release it.
                    MyMonitor.Enter(sShared, ref taken, SharedId);
                }
                finally
                {
                    if (taken)
                    {
                        Monitor.Exit(sShared);
                    }
                }
            }
        }
    }
}
