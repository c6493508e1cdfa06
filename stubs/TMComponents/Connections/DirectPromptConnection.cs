// Stand-in for the test executive's framework (not the maker's code): a module whose connection is a prompt to the operator.
using Agilent.TMDeveloper.ComponentModel.Connections;

namespace Agilent.TMComponents.Connections
{
    public class DirectPromptConnection : ConnectionModule, ISimpleConnection
    {
        private Prompt m_prompt = new Prompt();

        public Prompt Prompt
        {
            get { return m_prompt; }
            set { m_prompt = value ?? new Prompt(); }
        }

        /// <summary>Connecting needs no prompt.</summary>
        public bool NoPrompt { get; set; }

        /// <summary>Asks the connection service to show the module's prompt.</summary>
        public void Connect()
        {
            RequestPromptEventArgs e = new RequestPromptEventArgs();
            e.Prompt = m_prompt;
            e.NoPrompt = NoPrompt;
            OnRequestPrompt(e);
        }
    }
}
