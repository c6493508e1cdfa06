// Stand-in for the test executive's framework (not the maker's code): a results adapter wrote malformed XML.
using System;

namespace Agilent.TMDeveloper.ComponentModel.Exceptions
{
    public class ResultsXmlSerializationException : ResultsSerializationException
    {
        public ResultsXmlSerializationException(string message, Exception innerException) : base(message, innerException) { }
    }
}
