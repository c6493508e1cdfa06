// Stand-in for the test executive's framework (not the maker's code): a data component could not be read or written.
using System;

namespace Agilent.TMDeveloper.ComponentModel.Exceptions
{
    public class DataComponentSerializationException : DataComponentException
    {
        public DataComponentSerializationException() { }
        public DataComponentSerializationException(string message) : base(message) { }
        public DataComponentSerializationException(string message, Exception innerException) : base(message, innerException) { }
        public DataComponentSerializationException(Exception innerException) : base(innerException.Message, innerException) { }
        public DataComponentSerializationException(int lineNumber, int position, string message) : this(lineNumber, position, message, null) { }

        public DataComponentSerializationException(int lineNumber, int position, string message, Exception innerException)
            : base(message, innerException)
        {
            LineNumber = lineNumber;
            Position = position;
        }

        /// <summary>Where in the data the error was found.</summary>
        public string Location { get; set; }

        /// <summary>The line of the file (0 if unknown).</summary>
        public int LineNumber { get; set; }

        /// <summary>The position in the line (-1 if unknown).</summary>
        public int Position { get; set; }

        /// <summary>The request being served (a CalibrationDataRequest), if any.</summary>
        public object Request { get; set; }
    }
}
