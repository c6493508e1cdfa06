// Stand-in for the test executive's framework (not the maker's code): a runtime node of the test hierarchy with its child components.
using System.Collections;

namespace Agilent.TMDeveloper.ComponentModel
{
    public interface ITmRuntime
    {
        /// <summary>The node's child components (IComponent), each named by its site.</summary>
        ICollection ChildComponents { get; }
    }
}
