// Stand-in for the test executive's framework (not the maker's code): the service key of the asset information service.
namespace Agilent.TMDeveloper.ComponentModel
{
    public interface IAssetInformationService
    {
    }
}
