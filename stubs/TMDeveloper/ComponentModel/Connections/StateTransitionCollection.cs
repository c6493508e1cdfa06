// Stand-in for the test executive's framework (not the maker's code): the transitions into a state.
using System.Collections;

namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public class StateTransitionCollection : CollectionBase
    {
        public StateTransition this[int index]
        {
            get { return (StateTransition)List[index]; }
        }

        public void Add(StateTransition transition)
        {
            List.Add(transition);
        }

        /// <summary>The transitions from the given state.</summary>
        public ArrayList GetTransitions(string previousState)
        {
            ArrayList transitions = new ArrayList();
            foreach (StateTransition transition in List)
            {
                if (transition.PreviousState == previousState)
                    transitions.Add(transition);
            }
            return transitions;
        }

        /// <summary>True where a transition from the given state passes its filter.</summary>
        public bool IsTransitionExists(string previousState, IFilterProvider filterProvider)
        {
            return filterProvider.ApplyFilter(GetTransitions(previousState)) != null;
        }
    }
}
