// Stand-in for the test executive's framework (not the maker's code): the status of a connection path.
namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public enum ConnectionStatus
    {
        NotConnected,
        PendingConnected,
        Connected,
        NotConnectedIgnored,
        Failed
    }
}
