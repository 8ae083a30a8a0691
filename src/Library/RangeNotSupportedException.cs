using System;

namespace QuateRix.Library
{
    /// <summary>
    /// The server answered a range request with something other than 206 Partial Content.
    /// </summary>
    internal class RangeNotSupportedException : Exception
    {
        public RangeNotSupportedException(string message) : base(message)
        {
        }
    }
}
