// Stand-in for the test executive's framework (not the maker's code): keeps a connection element's compiled filter for the filter provider that made it.
namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    internal sealed class FilterExpressionCache
    {
        private IFilterProvider m_provider;
        private string m_filter;
        private IExpressionEvaluator m_expression;

        public IExpressionEvaluator Get(IFilterProvider provider, string filter)
        {
            filter = filter ?? string.Empty;
            if (m_expression == null || !ReferenceEquals(provider, m_provider) || filter != m_filter)
            {
                m_expression = provider.MakeExpression(filter);
                m_provider = provider;
                m_filter = filter;
            }
            return m_expression;
        }
    }
}
