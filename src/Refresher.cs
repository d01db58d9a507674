/*
 * Debounces refresh requests for one directory. Each QueueRefresh kicks a watchdog, and the action
 * runs when the watchdog fires or, under a steady stream of requests, on the call after maxCount
 * requests have been counted. Both paths reset the counter, and the action is started with
 * Task.Run, so it runs outside syncLock and not synchronously on the caller's thread.
 */
using System.Threading.Tasks;
using Tinker.Kit;
using static Tinker.Kit.Util;

namespace Tinker.AirMount
{
    public class Refresher
    {
        public const double WATCHDOG_TIMEOUT = 1500;
        /// <summary>
        /// With a limit of 7, the eighth QueueRefresh without the watchdog firing in between forces
        /// the action: calls one to seven raise the counter to 7, and the eighth finds it equal.
        /// </summary>
        public const int MAX_COUNTER = 7;

        public delegate void NotifyAction(string path);

        private readonly string path;
        private readonly double watchdogTimeout;
        private readonly int maxCount;
        private readonly object syncLock = new object();
        private NotifyAction action;
        private Watchdog watchdog;
        private int counter = 0;

        public Refresher(string path, double timeout = WATCHDOG_TIMEOUT, int maxCount = MAX_COUNTER, NotifyAction action = null)
        {
            this.path = path;
            this.maxCount = maxCount;
            this.action = action;
            this.watchdogTimeout = timeout;
            // The watchdog callback clears the counter before acting, so the forced-refresh count
            // starts over.
            this.watchdog = new Watchdog(watchdogTimeout, () => {
                lock(this.syncLock)
                    this.counter = 0;
                this.InvokeAction();
            });
        }

        public void QueueRefresh()
        {
            watchdog.Kick();
            lock (syncLock)
            {
                if (counter == maxCount)
                {
                    counter = 0;
                    // Stops the watchdog kicked above, so a forced refresh is not followed by a
                    // second one from the watchdog.
                    watchdog.Stop();
                    InvokeAction();
                    return;
                }
                counter++;
            }
        }

        public void Cancel()
        {
            watchdog.Stop();
            lock (syncLock)
                counter = 0;
        }

        private void InvokeAction()
        {
            // If action is null, the task does nothing.
            Task.Run(() => action?.Invoke(path));
        }
    }
}
