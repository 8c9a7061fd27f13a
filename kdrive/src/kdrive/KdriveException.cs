/*
 * Exception type for kdrive errors, derived from ApplicationException and carrying only a message.
 */
using System;

namespace kdrive
{

    public class KdriveException : ApplicationException
    {
        public KdriveException(string msg) : base(msg)
        {
        }
    }
}
