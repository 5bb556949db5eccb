using System;
using System.Collections.Concurrent;
using System.Threading;
using Cynemex.Comet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cynemex.Tests
{
    /// <summary>
    /// Runs the server program's MessagePump on a thread of its own, calls into it and collects
    /// what its handlers record.
    /// </summary>
    public class PumpThread : IDisposable
    {
        private MessagePump pump = new MessagePump();
        private BlockingCollection<string> records = new BlockingCollection<string>();
        private Thread thread;
        private ManualResetEvent done = new ManualResetEvent(false);
        private Exception error;

        public PumpThread()
        {
            thread = new Thread(new ThreadStart(Run));
            thread.Start();
        }

        private void Run()
        {
            SynchronizationContext.SetSynchronizationContext(pump);
            pump.Run();
        }

        /// <summary>
        /// Runs the action on the pump thread and waits for it.
        /// </summary>
        public void Invoke(Action action)
        {
            done.Reset();
            error = null;
            pump.Post(new SendOrPostCallback(RunAction), action);
            Assert.True(done.WaitOne(5000), "The pump did not run the call");
            if (error != null)
                throw error;
        }

        private void RunAction(object state)
        {
            try
            {
                ((Action)state)();
            }
            catch (Exception e)
            {
                error = e;
            }
            done.Set();
        }

        /// <summary>
        /// Records a line from a handler on the pump thread.
        /// </summary>
        public void Record(string text)
        {
            records.Add(text);
        }

        /// <summary>
        /// Waits for the record that starts with text, skipping the others before it.
        /// </summary>
        public void Expect(string text)
        {
            string record;
            do
                Assert.True(records.TryTake(out record, 10000), "No record: " + text);
            while (!record.StartsWith(text));
        }

        public virtual void Dispose()
        {
            pump.Quit();
            thread.Join();
        }
    }
}
