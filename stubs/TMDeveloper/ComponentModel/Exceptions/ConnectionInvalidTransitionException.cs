// Stand-in for the test executive's framework (not the maker's code): a path connected outside the allowed state transitions.
using System;

namespace Agilent.TMDeveloper.ComponentModel.Exceptions
{
    public class ConnectionInvalidTransitionException : ConnectionException
    {
        public ConnectionInvalidTransitionException() { }
        public ConnectionInvalidTransitionException(string message) : base(message) { }
        public ConnectionInvalidTransitionException(string message, Exception innerException) : base(message, innerException) { }
    }
}
