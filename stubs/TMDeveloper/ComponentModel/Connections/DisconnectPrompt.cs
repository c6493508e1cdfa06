// Stand-in for the test executive's framework (not the maker's code): the prompt shown when a path is disconnected, and the state that follows.
namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public class DisconnectPrompt : Prompt
    {
        public DisconnectPrompt()
        {
            State = string.Empty;
        }

        /// <summary>The state the station is in once the path is disconnected; "" for none.</summary>
        public string State { get; set; }
    }
}
