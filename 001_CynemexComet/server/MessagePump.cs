using System;
using System.Collections.Generic;
using System.Threading;

namespace Cynemex.Comet
{
    /// <summary>
    /// A single-threaded message pump: Post queues a callback, and Run executes the queued
    /// callbacks one after another on the thread that calls it, until Quit.
    /// </summary>
    public class MessagePump : SynchronizationContext
    {
        private Queue<KeyValuePair<SendOrPostCallback, object>> queue = new Queue<KeyValuePair<SendOrPostCallback, object>>();
        private bool running = true;

        /// <summary>
        /// Queues the callback for the thread that runs the pump.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
            lock (queue)
            {
                queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
                Monitor.Pulse(queue);
            }
        }

        /// <summary>
        /// Runs the queued callbacks until Quit.
        /// </summary>
        public void Run()
        {
            while (running)
            {
                KeyValuePair<SendOrPostCallback, object> item;
                lock (queue)
                {
                    while (queue.Count == 0)
                        Monitor.Wait(queue);
                    item = queue.Dequeue();
                }
                item.Key(item.Value);
            }
        }

        /// <summary>
        /// Ends Run once the callbacks queued before this call have run.
        /// </summary>
        public void Quit()
        {
            Post(new SendOrPostCallback(Stop), null);
        }

        private void Stop(object state)
        {
            running = false;
        }
    }
}
