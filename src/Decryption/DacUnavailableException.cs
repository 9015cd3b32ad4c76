using System;

namespace EvraTor.Decryption
{
    /// <summary>
    /// Raised when the Microsoft SQL Server DAC libraries cannot be found or loaded.
    /// </summary>
    internal sealed class DacUnavailableException : Exception
    {
        /// <summary>
        /// The inner exception is optional, so this can be raised both for a missing library and
        /// for a wrapped load failure.
        /// </summary>
        public DacUnavailableException(string message, Exception inner = null) : base(message, inner) { }
    }
}
