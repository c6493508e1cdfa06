// Stand-in for the test executive's framework (not the maker's code): a prompt variant chosen by its filter.
namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public class FilteredPromptInfo : PromptInfo, IFilterableConnectionElement
    {
        private readonly FilterExpressionCache m_expression = new FilterExpressionCache();

        public string Filter { get; set; }

        public IExpressionEvaluator GetFilterExpression(IFilterProvider filterProvider)
        {
            return m_expression.Get(filterProvider, Filter);
        }
    }
}
