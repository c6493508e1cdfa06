// Stand-in for the test executive's framework (not the maker's code): a connection service failure.
using System;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.TMDeveloper.ComponentModel.Exceptions
{
    public class ConnectionException : TmException
    {
        public ConnectionException() { }
        public ConnectionException(string message) : base(message) { }
        public ConnectionException(string message, Exception innerException) : base(message, innerException) { }
    }
}
