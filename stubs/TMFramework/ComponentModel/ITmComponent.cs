// Stand-in for the test executive's framework (not the maker's code): a framework component with a locator.
namespace Agilent.TMFramework.ComponentModel
{
    public interface ITmComponent
    {
        /// <summary>The component's place in the test hierarchy, e.g. "TM:/Test1/Switch".</summary>
        string Locator { get; set; }

        /// <summary>Brings the component back to its cleared state.</summary>
        void Clear();
    }
}
