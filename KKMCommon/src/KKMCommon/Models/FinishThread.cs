/*
 * Wraps a thread so that ThreadFinished fires on that same thread right after the supplied
 * delegate returns. Subscribe to the event before calling Start, or a quick delegate may finish
 * first and the handler will not run.
 */
using System;
using System.Threading;

namespace KKMCommon.Models
{
    public class FinishThread
    {

        public event Action ThreadFinished;

        private Thread _thread;

        public FinishThread(ThreadStart threadStart)
        {
            _thread = new Thread(() =>
            {
                threadStart.Invoke();
                // Raised only when threadStart returns normally; if it throws, this line never
                // runs.
                ThreadFinished?.Invoke();
            });
        }

        public void Start()
        {
            // Thread.Start throws if it is called a second time on the same instance.
            _thread.Start();
        }

    }
}
