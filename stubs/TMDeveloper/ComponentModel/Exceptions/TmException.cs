// Stand-in for the test executive's framework (not the maker's code): the base of the framework's exceptions.
using System;

namespace Agilent.TMDeveloper.ComponentModel.Exceptions
{
    public class TmException : ApplicationException
    {
        public TmException() { }
        public TmException(string message) : base(message) { }
        public TmException(string message, Exception innerException) : base(message, innerException) { }
    }
}
