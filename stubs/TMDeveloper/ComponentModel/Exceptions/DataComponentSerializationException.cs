// Stand-in for the test executive's framework (not the maker's code): a data component could not be read or written.
using System;

namespace Agilent.TMDeveloper.ComponentModel.Exceptions
{
    public class DataComponentSerializationException : TmException
    {
        public DataComponentSerializationException() { }
        public DataComponentSerializationException(string message) : base(message) { }
        public DataComponentSerializationException(string message, Exception innerException) : base(message, innerException) { }
        public DataComponentSerializationException(Exception innerException) : base(innerException.Message, innerException) { }

        /// <summary>Where in the data the error was found.</summary>
        public string Location { get; set; }
    }
}
