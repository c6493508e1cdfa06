// Stand-in for the test executive's framework (not the maker's code): a connection name that is not known.
using System;

namespace Agilent.TMDeveloper.ComponentModel.Exceptions
{
    public class ConnectionIdentifierNotFoundException : ConnectionException
    {
        public ConnectionIdentifierNotFoundException() { }
        public ConnectionIdentifierNotFoundException(string message) : base(message) { }
        public ConnectionIdentifierNotFoundException(string message, Exception innerException) : base(message, innerException) { }
    }
}
