// Stand-in for the test executive's framework (not the maker's code): a test of the test hierarchy, as a requestor of services.
using Agilent.TMFramework.ComponentModel;

namespace Agilent.TMDeveloper.ComponentModel
{
    public class Test : TmComponent
    {
    }
}
