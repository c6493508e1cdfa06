// Stand-in for the test executive's framework (not the maker's code): publishes a tree of result fields to its adapters and routes trace entries to them.
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using Agilent.TMDeveloper.ComponentModel.Services;

namespace Agilent.TMDeveloper.ComponentModel.Services.Runtime
{
    public class ResultsManager : Component
    {
        private readonly AdapterCollection<ResultsAdapter> m_adapters = new AdapterCollection<ResultsAdapter>();
        private readonly DataSet m_resultsDataSet = new DataSet("Results");

        public AdapterCollection<ResultsAdapter> Adapters
        {
            get { return m_adapters; }
        }

        /// <summary>The field being published.</summary>
        public ResultField CurrentField { get; private set; }

        /// <summary>Quotes names and values in ResultField.OutterFormattedValue.</summary>
        public bool AddQuotesToResultsFields { get; set; }

        /// <summary>The tables of the published fields, named by their TableName.</summary>
        public DataSet ResultsDataSet
        {
            get { return m_resultsDataSet; }
        }

        /// <summary>
        /// Publishes a tree: every adapter is told each field has started (parents first), then each
        /// field is published, children before parents. A field's children are kept for its parent's
        /// publishing only while an adapter asks for it through StoreItems.
        /// </summary>
        public void Publish(ResultField root)
        {
            root.Manager = this;
            Start(root);
            PublishField(root);
        }

        private void Start(ResultField field)
        {
            foreach (ResultsAdapter adapter in m_adapters)
                adapter.ResultsStarted(this, field.Path);
            foreach (ResultField child in field)
                Start(child);
        }

        private void PublishField(ResultField field)
        {
            foreach (ResultField child in field.Children.ToArray())
                PublishField(child);
            CurrentField = field;
            bool store = false;
            foreach (ResultsAdapter adapter in m_adapters)
            {
                adapter.StoreItems = false;
                adapter.ResultsPublished(this, field.Path, field);
                store |= adapter.StoreItems;
            }
            if (!store && field.Parent != null)
                field.Parent.Children.Remove(field);
            CurrentField = null;
        }

        /// <summary>Hands a trace entry to every adapter.</summary>
        public void WriteTrace(string category, string subcategory, TmTraceLevel level, string message,
            Exception exception, string callerLocator)
        {
            DateTime now = DateTime.Now;
            StackFrame frame = new StackFrame(1, true);
            foreach (ResultsAdapter adapter in m_adapters)
                adapter.WriteTrace(now, category, subcategory, level, message, exception, callerLocator, frame, true);
        }
    }
}
