// Stand-in for the test executive's framework (not the maker's code): base of the data component errors.
using System;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.TMDeveloper.ComponentModel.Exceptions
{
    /// <summary>A data component error.</summary>
    public class DataComponentException : TmException
    {
        public DataComponentException() { }
        public DataComponentException(string message) : base(message) { }
        public DataComponentException(string message, Exception innerException) : base(message, innerException) { }
    }
}
