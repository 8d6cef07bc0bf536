using System;
using System.Collections.Generic;
using System.Threading;

namespace BelnoRio.Messaging.Transport
{
    /// <summary>
    /// Runs each work item on a thread of its own pool: an idle thread takes it, or a new one is
    /// started, so work that blocks for a reply never starves the work that brings the reply.
    /// Threads left idle for a minute end.
    /// </summary>
    internal sealed class TransportThreadPoolImpl : ITransportThreadPool
    {
        private const int IDLE_MILLIS = 60000;

        private readonly Queue<ITransportExecutable> work = new Queue<ITransportExecutable>();
        private int idle;
        private bool shutdown;

        public void Schedule(ITransportExecutable tte)
        {
            lock (work)
            {
                work.Enqueue(tte);
                if (work.Count <= idle)
                {
                    Monitor.Pulse(work);
                    return;
                }
            }
            Thread thread = new Thread(Work);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>Ends the idle threads; work scheduled later still runs.</summary>
        public void Shutdown()
        {
            lock (work)
            {
                shutdown = true;
                Monitor.PulseAll(work);
            }
        }

        private void Work()
        {
            while (true)
            {
                ITransportExecutable tte;
                lock (work)
                {
                    idle++;
                    try
                    {
                        while (work.Count == 0)
                        {
                            if (shutdown || !Monitor.Wait(work, IDLE_MILLIS))
                            {
                                if (work.Count == 0)
                                {
                                    return;
                                }
                            }
                        }
                    }
                    finally
                    {
                        idle--;
                    }
                    tte = work.Dequeue();
                }
                try
                {
                    tte.Execute();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
        }
    }
}
