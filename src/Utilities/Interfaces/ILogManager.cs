using System;

namespace Utilities.Interfaces
{
    public interface ILogManager
    {
        void WriteInfo(string message);

        void WriteDebug(string message);

        void WriteError(string message);

        void WriteError(Exception e, string message);
    }
}
