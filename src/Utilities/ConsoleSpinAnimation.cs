/*
 * Shows a spinner from a background thread that Start creates and Stop ends, through the shared
 * static thread and flag; Start does nothing while one runs or when output is redirected.
 */
using System;
using System.Threading;

namespace Utilities
{
    /// <summary>
    /// Shows a spinning character on the console while a long step runs
    /// </summary>
    public static class ConsoleSpinAnimation
    {
        private static Thread _thread;
        private static volatile bool _running;

        /// <param name="interval">Milliseconds between two turns</param>
        public static void Start(int interval)
        {
            if (_thread != null || Console.IsOutputRedirected)
                return;
            _running = true;
            _thread = new Thread(() =>
            {
                string frames = @"|/-\";
                for (int frame = 0; _running; frame++)
                {
                    // The backspace moves the cursor back so the next frame overwrites this one;
                    // frame 5 shows frames[5 % 4], '/'.
                    Console.Write(frames[frame % frames.Length] + "\b");
                    Thread.Sleep(interval);
                }
                Console.Write(" \b");
            }) { IsBackground = true };
            _thread.Start();
        }

        public static void Stop()
        {
            if (_thread == null)
                return;
            _running = false;
            // Waits until the loop has blanked its character, so later output does not mix with
            // it.
            _thread.Join();
            _thread = null;
        }
    }
}
