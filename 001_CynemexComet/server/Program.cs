/*
 * Hosts the comet server on the main thread's message pump and prints its log lines with a time
 * stamp. On Ctrl+C it posts the shutdown to the pump, so the server closes on the pump thread
 * before the pump quits.
 */
using System;
using System.Threading;

namespace Cynemex.Comet
{
    /// <summary>
    /// Runs the comet server on a message pump until Ctrl+C.
    /// </summary>
    public class Program
    {
        private static MessagePump pump = new MessagePump();
        private static Server server;

        /// <summary>
        /// Starts the server and runs the pump.
        /// </summary>
        public static void Main(string[] args)
        {
            SynchronizationContext.SetSynchronizationContext(pump);
            server = new Server();
            server.OnLog += new ServerLog(server_OnLog);
            Console.CancelKeyPress += new ConsoleCancelEventHandler(Console_CancelKeyPress);
            server.Start();
            pump.Run();
        }

        private static void server_OnLog(Server sender, string text)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + text);
        }

        private static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            // Cancelling the key press keeps the process alive, so the posted shutdown can finish
            // and Main can return from Run.
            e.Cancel = true;
            // The handler runs off the pump thread, so closing the server is posted to the pump
            // rather than done here.
            pump.Post(new SendOrPostCallback(Stop), null);
        }

        private static void Stop(object state)
        {
            server.Close();
            pump.Quit();
        }
    }
}
