using System;

namespace Pram.Exceptions
{
    /// <summary>
    /// An error pram reports to its user; CLI turns it into exit code 2.
    /// </summary>
    public class PramException : Exception
    {
        public PramException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
