// Stand-in for the test executive's framework (not the maker's code): a compiled filter expression.
namespace Agilent.TMDeveloper.ComponentModel
{
    public interface IExpressionEvaluator
    {
        /// <summary>Runs the expression for the given requestor and returns its value.</summary>
        bool Evaluate(object requestor);
    }
}
