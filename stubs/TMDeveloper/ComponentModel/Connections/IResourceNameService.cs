// Stand-in for the test executive's framework (not the maker's code): the service that resolves redirected resource names.
namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public interface IResourceNameService
    {
        /// <summary>Returns the name that the given resource name stands for.</summary>
        string Resolve(ResourceKind kind, object requestor, string name);
    }
}
