// Stand-in for the test executive's framework (not the maker's code): a connection that still fails after the allowed retries.
using System;

namespace Agilent.TMDeveloper.ComponentModel.Exceptions
{
    public class MaxTriesException : ConnectionException
    {
        public MaxTriesException() { }
        public MaxTriesException(string message) : base(message) { }
        public MaxTriesException(string message, Exception innerException) : base(message, innerException) { }
    }
}
