/*
 * Forwards log messages to a callback given by the caller; the exception overload appends the
 * exception's text, including its stack trace, on a new line.
 */
using System;

namespace SPPSetupExtensions.EntityUpgrade
{
    public class LogAcceptor
    {
        private readonly Action<string> _callback;

        public LogAcceptor(Action<string> callback)
        {
            _callback = callback;
        }

        public void Write(string message)
        {
            _callback(message);
        }

        public void Write(string message, Exception ex)
        {
            Write(message + Environment.NewLine + ex);
        }
    }
}
