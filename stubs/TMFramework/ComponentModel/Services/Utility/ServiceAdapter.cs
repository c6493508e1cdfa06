// Stand-in for the test executive's framework (not the maker's code): the base of the components that implement a framework service.
using System.ComponentModel;

namespace Agilent.TMFramework.ComponentModel.Services.Utility
{
    public class ServiceAdapter : Component
    {
    }
}
