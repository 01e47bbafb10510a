/*
 * Exception that keeps its own message and a wrapped exception in private fields. Message returns
 * the given text and ToString returns the wrapped exception's text. InnerException stays unset
 * because the parameterless base constructor runs.
 */
using System;

namespace LanraTec.Common.Exceptions
{   
    [Serializable]
    public class ConnectionException : ApplicationException
    {
        private readonly Exception _exception;
        private readonly string _message;

        public ConnectionException(string message, Exception exception)
        {
            _message = message;
            _exception = exception;
        }

        public override string Message
        {
            get { return _message; }
        }

        public override string ToString()
        {
            return _exception.ToString();
        }
    }
}
