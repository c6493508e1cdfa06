// Stand-in for the test executive's framework (not the maker's code): what evaluates the filters of connection elements for a requestor.
using System.Collections;
using System.Collections.Generic;

namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public interface IFilterProvider
    {
        /// <summary>The first IFilterableConnectionElement of the collection whose filter holds, or null.</summary>
        object ApplyFilter(ICollection collection);
        bool ValidateFilter(IExpressionEvaluator filterExpression);
        IExpressionEvaluator MakeExpression(string filterString);
        IDictionary<string, IExpressionEvaluator> MakeExpression(IDictionary<string, string> filterStrings);
        string FormatAsset(string text);
        string FormatAsset(string text, out int numberOfChanges, bool throwException);
    }
}
