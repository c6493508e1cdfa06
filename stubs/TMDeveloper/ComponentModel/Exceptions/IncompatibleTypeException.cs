// Stand-in for the test executive's framework (not the maker's code): an object that is not of the requested type.
using System;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.TMDeveloper.ComponentModel.Exceptions
{
    public class IncompatibleTypeException : TmException
    {
        public IncompatibleTypeException() { }
        public IncompatibleTypeException(string message) : base(message) { }
        public IncompatibleTypeException(string message, Exception innerException) : base(message, innerException) { }
    }
}
