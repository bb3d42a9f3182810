using System;

namespace Deployer
{
    /// <summary>
    /// Thrown by Deploy when the command line can't be used; MainWindow reports it and closes.
    /// </summary>
    internal class WrongParameterException : Exception
    {
        public WrongParameterException(string message) : base(message)
        {
        }
    }
}
