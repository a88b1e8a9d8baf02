using Utilities.Interfaces;

namespace Utilities
{
    public static class Common
    {
        /// <summary>
        /// Restarts the machine now
        /// </summary>
        public static void Restart(ILogManager log)
        {
            new CommandLineRunner(log).Run("shutdown.exe", "/r /t 0");
        }
    }
}
