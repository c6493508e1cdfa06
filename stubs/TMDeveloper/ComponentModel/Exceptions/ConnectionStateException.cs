// Stand-in for the test executive's framework (not the maker's code): a test connection state that is unknown or can't be entered.
using System;

namespace Agilent.TMDeveloper.ComponentModel.Exceptions
{
    public class ConnectionStateException : ConnectionException
    {
        public ConnectionStateException() { }
        public ConnectionStateException(string message) : base(message) { }
        public ConnectionStateException(string message, Exception innerException) : base(message, innerException) { }
    }
}
