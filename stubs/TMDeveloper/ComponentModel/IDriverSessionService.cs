// Stand-in for the test executive's framework (not the maker's code): the service key of the driver session (equipment) service.
namespace Agilent.TMDeveloper.ComponentModel
{
    public interface IDriverSessionService
    {
    }
}
