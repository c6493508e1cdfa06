// Stand-in for the test executive's framework (not the maker's code): a name that is not recognised.
using System;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.TMDeveloper.ComponentModel.Exceptions
{
    public class UnrecognizedNameException : TmException
    {
        public UnrecognizedNameException() { }
        public UnrecognizedNameException(string message) : base(message) { }
        public UnrecognizedNameException(string message, Exception innerException) : base(message, innerException) { }
    }
}
