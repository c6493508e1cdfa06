// Stand-in for the test executive's framework (not the maker's code): the operational states of framework components.
using System.ComponentModel;

namespace Agilent.TMFramework.ComponentModel.StateMachine
{
    public static class State
    {
        /// <summary>Code of the cleared state.</summary>
        public const int Cleared = 300;

        /// <summary>Whether the component may move to the given state: a disposed (unsited, locator-less) component or an unknown code may not.</summary>
        public static bool CanTransitionTo(ITmComponent component, int stateCode)
        {
            if (component == null || stateCode != Cleared)
                return false;
            IComponent c = component as IComponent;
            return component.Locator != null || (c != null && c.Site != null);
        }
    }
}
