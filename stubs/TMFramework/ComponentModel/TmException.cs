// Stand-in for the test executive's framework (not the maker's code): the base of the framework's exceptions.
using System;

namespace Agilent.TMFramework.ComponentModel
{
    public class TmException : ApplicationException
    {
        public TmException() { }
        public TmException(string message) : base(message) { }
        public TmException(string message, Exception innerException) : base(message, innerException) { }

        private string m_context = string.Empty;

        /// <summary>The contexts added while the exception travelled up, outermost first, then the message.</summary>
        public override string Message
        {
            get { return m_context + base.Message; }
        }

        /// <summary>Puts a context (e.g. "error parsing file 'x' - ") before the message.</summary>
        public void AddContext(string context)
        {
            AddContext(context, string.Empty);
        }

        /// <summary>Puts a context and a separator before the message.</summary>
        public void AddContext(string context, string separator)
        {
            m_context = context + separator + m_context;
        }
    }
}
