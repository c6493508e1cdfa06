// Stand-in for the test executive's framework (not the maker's code): a connection that is made in one step (a direct prompt).
namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public interface ISimpleConnection
    {
        void Connect();
    }
}
