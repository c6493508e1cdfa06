// Stand-in for the test executive's framework (not the maker's code): the base of the framework's components.
using System.ComponentModel;

namespace Agilent.TMFramework.ComponentModel
{
    /// <summary>Base of the test executive's components.</summary>
    public class TmComponent : Component
    {
    }
}
