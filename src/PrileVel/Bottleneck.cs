/*
 * Runs jobs no more often than once per Interval milliseconds of Environment.TickCount. Do runs a
 * job at once if enough time has passed. Otherwise it parks the job and arms a one-shot timer for
 * the rest of the wait, and NextElapsed runs it when the timer fires. While a job is parked, newer
 * calls replace it, so only the latest waiting job runs.
 */
using System;
using System.Timers;

namespace PrileVel
{
    public class Bottleneck
    {
        private readonly UInt32 Interval;
        private int Last;

        private Timer Next;
        private Action Job;

        public Bottleneck(UInt32 interval)
        {
            Interval = interval;
            // Set one interval in the past so the first Do runs at once; unchecked keeps this
            // valid when TickCount is near Int32.MinValue.
            Last = unchecked(Environment.TickCount - (Int32)Interval);
            Next = new Timer
            {
                AutoReset = false
            };
            Next.Elapsed += NextElapsed;
            Job = null;
        }

        public bool Congested => Job != null;

        private void NextElapsed(object sender, ElapsedEventArgs e)
        {
            Last = Environment.TickCount;

            Action action;
            lock (this)
            {
                action = Job;
                Job = null;
            }
            action();
        }

        public void Do(Action job)
        {
            var now = Environment.TickCount;
            Action action = null;

            lock (this)
            {
                if (Congested)
                {
                    Job = job;
                }
                else unchecked
                {
                    if ((UInt32)(now - Last) >= Interval)
                    {
                        // Last moves under the lock, so a second caller at the same moment waits
                        // instead of running too.
                        Last = now;
                        action = job;
                    }
                    else
                    {
                        Job = job;
                        // Example: Interval 100, Last 1000, now 1030 gives a 70 ms wait; the value
                        // is at least 1 because the elapsed time is below Interval.
                        Next.Interval = Interval - (UInt32)(now - Last);
                        Next.Start();
                    }
                }
            }

            if (action != null)
            {
                action();
            }
        }
    }
}
