// Stand-in for the test executive's framework (not the maker's code): the way into a state from a previous state, with its own prompt.
namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public class StateTransition : IFilterableConnectionElement
    {
        private readonly FilterExpressionCache m_expression = new FilterExpressionCache();
        private Prompt m_prompt = new Prompt();

        public string PreviousState { get; set; }
        public string Filter { get; set; }
        public bool NoPrompt { get; set; }

        public Prompt Prompt
        {
            get { return m_prompt; }
            set { m_prompt = value ?? new Prompt(); }
        }

        public IExpressionEvaluator GetFilterExpression(IFilterProvider filterProvider)
        {
            return m_expression.Get(filterProvider, Filter);
        }
    }
}
