// Stand-in for the test executive's framework (not the maker's code): a results adapter could not write its output.
using System;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.TMDeveloper.ComponentModel.Exceptions
{
    public class ResultsSerializationException : TmException
    {
        public ResultsSerializationException(string message, Exception innerException) : base(message, innerException) { }
    }
}
