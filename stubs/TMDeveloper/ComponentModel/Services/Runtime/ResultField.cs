// Stand-in for the test executive's framework (not the maker's code): a node of the results tree (application, sequence, test, measurement).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.TMDeveloper.ComponentModel.Services.Runtime
{
    public class ResultField : IEnumerable
    {
        private readonly List<ResultField> m_children = new List<ResultField>();
        private readonly IDictionary m_attributes = new ListDictionary();
        private ResultsManager m_manager;

        public ResultField(string name, string nameType, object value = null)
        {
            Name = name;
            NameType = nameType ?? string.Empty;
            Value = value;
            Units = string.Empty;
            FormatString = string.Empty;
            PublishAction = PublishActions.Publish;
        }

        public string Name { get; private set; }

        /// <summary>The kind of node: "Application", "Sequence", "Test", or "" for a plain value.</summary>
        public string NameType { get; private set; }

        public object Value { get; set; }
        public string Units { get; set; }
        public string FormatString { get; set; }
        public string TableName { get; set; }
        public PublishActions PublishAction { get; set; }
        public ResultField Parent { get; private set; }

        public IDictionary AttributeCollection
        {
            get { return m_attributes; }
        }

        public bool IsTest
        {
            get { return NameType == "Test"; }
        }

        public bool IsSequence
        {
            get { return NameType == "Sequence"; }
        }

        public bool HasChildren
        {
            get { return m_children.Count > 0; }
        }

        public bool HasTable
        {
            get { return TableName != null && Manager != null && Manager.ResultsDataSet.Tables.Contains(TableName); }
        }

        /// <summary>The child of that name, or null.</summary>
        public ResultField this[string name]
        {
            get { return m_children.Find(child => child.Name == name); }
        }

        public ResultField Add(ResultField child)
        {
            child.Parent = this;
            m_children.Add(child);
            return child;
        }

        internal List<ResultField> Children
        {
            get { return m_children; }
        }

        internal ResultsManager Manager
        {
            get { return Parent != null ? Parent.Manager : m_manager; }
            set { m_manager = value; }
        }

        /// <summary>The names from below the root to this field, joined with '.'.</summary>
        public string Path
        {
            get { return Parent == null ? Name : (Parent.Parent == null ? Name : Parent.Path + "." + Name); }
        }

        public string FormattedValue
        {
            get
            {
                string text = FormatObject(Value, 0, null, FormatString);
                return Units.Length == 0 ? text : text + " " + Units;
            }
        }

        /// <summary>One "path = value" line for each value below and at this field, quoted when the manager asks.</summary>
        public string OutterFormattedValue
        {
            get
            {
                StringBuilder text = new StringBuilder();
                AppendValues(text, Manager != null && Manager.AddQuotesToResultsFields);
                return text.ToString();
            }
        }

        private void AppendValues(StringBuilder text, bool quote)
        {
            if (!HasChildren)
            {
                string format = quote ? "\"{0}\" = \"{1}\"\r\n" : "{0} = {1}\r\n";
                text.AppendFormat(format, Path, FormattedValue);
            }
            foreach (ResultField child in m_children)
                child.AppendValues(text, quote);
        }

        /// <summary>Formats a value scaled by 10^-siPrefixPower, with the format provider type and format string given.</summary>
        public static string FormatObject(object value, int siPrefixPower, Type formatProvider, string formatString)
        {
            if (value == null || value is DBNull)
                return string.Empty;
            if (siPrefixPower != 0 && (value is double || value is float || value is int || value is long || value is decimal))
                value = Convert.ToDouble(value, CultureInfo.InvariantCulture) / Math.Pow(10, siPrefixPower);
            IFormatProvider provider = formatProvider == null
                ? CultureInfo.InvariantCulture
                : (IFormatProvider)Activator.CreateInstance(formatProvider);
            IFormattable formattable = value as IFormattable;
            if (formattable != null)
                return formattable.ToString(string.IsNullOrEmpty(formatString) ? null : formatString, provider);
            return value.ToString();
        }

        public IEnumerator GetEnumerator()
        {
            return m_children.GetEnumerator();
        }
    }

    /// <summary>A result field of an executed item (test or sequence), with its start time.</summary>
    public class TmExecutableResultField : ResultField
    {
        public TmExecutableResultField(string name, string nameType, DateTime startTime)
            : base(name, nameType)
        {
            StartTime = startTime;
        }

        public DateTime StartTime { get; private set; }
    }
}
