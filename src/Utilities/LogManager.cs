using System;
using System.IO;

using Utilities.Interfaces;

namespace Utilities
{
    /// <summary>
    /// Appends each message to a log file, and writes it to the console when asked to
    /// </summary>
    public class LogManager : ILogManager
    {
        private readonly object _lock = new object();
        private readonly bool _debug;
        private readonly string _logPath;
        private readonly bool _writeToConsole;

        /// <param name="level">"Debug" also writes the debug messages</param>
        /// <param name="logPath">The log file, appended to</param>
        /// <param name="writeToConsole">True also writes each message to the console</param>
        public LogManager(string level, string logPath, bool writeToConsole)
        {
            _debug = string.Equals(level, "Debug", StringComparison.InvariantCultureIgnoreCase);
            _logPath = logPath;
            _writeToConsole = writeToConsole;
        }

        public void WriteInfo(string message)
        {
            Write("Info", message);
        }

        public void WriteDebug(string message)
        {
            if (_debug)
                Write("Debug", message);
        }

        public void WriteError(string message)
        {
            Write("Error", message);
        }

        public void WriteError(Exception e, string message)
        {
            Write("Error", message + Environment.NewLine + e);
        }

        private void Write(string level, string message)
        {
            lock (_lock)
            {
                File.AppendAllText(_logPath, string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine));
                if (_writeToConsole)
                    Console.WriteLine(message);
            }
        }
    }
}
