// Stand-in for the test executive's framework (not the maker's code): a connection element chosen by its filter.
namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public interface IFilterableConnectionElement
    {
        IExpressionEvaluator GetFilterExpression(IFilterProvider filterProvider);
    }
}
