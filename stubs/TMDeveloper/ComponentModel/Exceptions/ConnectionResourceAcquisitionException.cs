// Stand-in for the test executive's framework (not the maker's code): a connection object or prompt that can't be had.
using System;

namespace Agilent.TMDeveloper.ComponentModel.Exceptions
{
    public class ConnectionResourceAcquisitionException : ConnectionException
    {
        public ConnectionResourceAcquisitionException() { }
        public ConnectionResourceAcquisitionException(string message) : base(message) { }
        public ConnectionResourceAcquisitionException(string message, Exception innerException) : base(message, innerException) { }
    }
}
