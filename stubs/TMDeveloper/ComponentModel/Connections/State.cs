// Stand-in for the test executive's framework (not the maker's code): a test connection state: the paths that make it, its prompts and transitions.
using System;
using System.ComponentModel;

namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    /// <summary>How a state forced by Initialize or ChangeToState is entered.</summary>
    public enum DirectTransitionEnum
    {
        /// <summary>Not entered directly (ChangeToState clears the connections).</summary>
        None,
        /// <summary>Clear the connections and take the state's name.</summary>
        ForceChange,
        /// <summary>Take the state's name only.</summary>
        SetNameOnly,
        /// <summary>Clear the connections and run the state's action (class, prompt).</summary>
        ActionOnly,
        /// <summary>Run the state's action without clearing.</summary>
        ActionOnlyOverrideFile
    }

    public class State : Component, IFilterableConnectionElement
    {
        private readonly FilterExpressionCache m_expression = new FilterExpressionCache();
        private readonly StateTransitionCollection m_transitions = new StateTransitionCollection();
        private PathNameCollection m_paths = new PathNameCollection();
        private Prompt m_prompt = new Prompt();

        public State()
        {
            AcquisitionName = string.Empty;
            Filter = string.Empty;
            Type = string.Empty;
        }

        public string AcquisitionName { get; set; }
        public string Filter { get; set; }

        /// <summary>Assembly-qualified name of the IConnectionState class run when the state is reached; "" for none.</summary>
        public string Type { get; set; }

        public bool NoPrompt { get; set; }
        public bool RestrictTransition { get; set; }
        public bool GroupFailure { get; set; }
        public DirectTransitionEnum DirectTransition { get; set; }

        public PathNameCollection Paths
        {
            get { return m_paths; }
            set { m_paths = value; }
        }

        public Prompt Prompt
        {
            get { return m_prompt; }
            set { m_prompt = value ?? new Prompt(); }
        }

        public StateTransitionCollection StateTransitions
        {
            get { return m_transitions; }
        }

        /// <summary>The transition from the given state whose filter holds, or null.</summary>
        public StateTransition GetStateTransition(string previousState, IFilterProvider filterProvider)
        {
            return filterProvider.ApplyFilter(m_transitions.GetTransitions(previousState)) as StateTransition;
        }

        /// <summary>True where the path is one of the state's and the state's paths are all among the path and the others.
        /// A state without paths is made of the path of its own name.</summary>
        public bool CheckForFullState(string currentPath, string[] otherConnectedPaths)
        {
            string[] names = m_paths == null || m_paths.Count == 0 ? new string[] { AcquisitionName } : m_paths.PathNames;
            if (Array.IndexOf(names, currentPath) < 0)
                return false;
            foreach (string name in names)
            {
                if (name != currentPath && Array.IndexOf(otherConnectedPaths, name) < 0)
                    return false;
            }
            return true;
        }

        /// <summary>The prompt for entering the state from the given one: the transition's, else the state's own.
        /// Returns whether the state has a prompt for it; promptInfo is null where none of a filtered prompt's variants holds.</summary>
        public bool GetPrompt(string previousState, IFilterProvider filterProvider, out PromptInfo promptInfo)
        {
            promptInfo = null;
            StateTransition transition = GetStateTransition(previousState, filterProvider);
            if (transition != null && (transition.NoPrompt || transition.Prompt.Kind != PromptKind.None))
            {
                if (transition.NoPrompt)
                    return false;
                promptInfo = transition.Prompt.GetPrompt(filterProvider);
                return true;
            }
            if (NoPrompt || m_prompt.Kind == PromptKind.None)
                return false;
            promptInfo = m_prompt.GetPrompt(filterProvider);
            return true;
        }

        public IExpressionEvaluator GetFilterExpression(IFilterProvider filterProvider)
        {
            return m_expression.Get(filterProvider, Filter);
        }
    }
}
