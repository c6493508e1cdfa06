// Stand-in for the test executive's framework (not the maker's code): the base of the results manager's adapters.
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace Agilent.TMDeveloper.ComponentModel.Services.Runtime
{
    public abstract class ResultsAdapter : Component
    {
        /// <summary>Set by the adapter when it publishes a field: true asks the manager to keep the field's items for its parent.</summary>
        public bool StoreItems { get; set; }

        public virtual void ResultsStarted(ResultsManager resultsManager, string resultsFieldPath)
        {
        }

        public virtual void ResultsPublished(ResultsManager resultsManager, string resultsFieldPath, ResultField resultsField)
        {
        }

        public virtual void WriteTrace(DateTime timeStamp, string category, string subcategory, TmTraceLevel level,
            string message, Exception exception, string callerLocator, StackFrame stackFrame, bool newLine)
        {
        }
    }
}
