// Stand-in for the test executive's framework (not the maker's code): a path that is not connected.
using System;

namespace Agilent.TMDeveloper.ComponentModel.Exceptions
{
    public class ConnectionNotEstablishedException : ConnectionException
    {
        public ConnectionNotEstablishedException() { }
        public ConnectionNotEstablishedException(string message) : base(message) { }
        public ConnectionNotEstablishedException(string message, Exception innerException) : base(message, innerException) { }
    }
}
