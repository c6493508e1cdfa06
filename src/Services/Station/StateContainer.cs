using System;
using System.Collections;

using Agilent.TMDeveloper.ComponentModel.Connections;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.TMAdapters.Services.Station
{
	/// <summary>
	/// Collection of States modelled as TMContainer
	/// </summary>
	public class StateContainer : TmContainer
	{
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="provider">IServiceProvider</param>
		public StateContainer(IServiceProvider provider)
			: base(provider)
		{
		}

		#region public properties
        /// <summary>
        /// Get the number of states in this container
        /// </summary>
		public int Count
		{
			get
			{
				return this.Components.Count;
			}
		}

		/// <summary>
		/// Get state at a given index
		/// </summary>
		/// <param name="index">index of the state</param>
		/// <returns>null if it does not exist, otherwise the state</returns>
		public State this[int index]
		{
			get
			{
				return this.Components[index] as State;
			}
		}
		public State this[string refname]
		{
			get
			{
				return this.Components[refname] as State;
			}
		}
		#endregion
		#region public methods

        /// <summary>
        /// Check whether this container contain the state of a given reference name
        /// </summary>
        /// <param name="refname">reference name of the state</param>
        /// <returns>TRUE if exist, FALSE otherwise</returns>
		public bool Contains(string refname)
		{
			if (this.Components[refname] == null)
			{
				return false;
			}
			else
			{
				return true;
			}
		}

        /// <summary>
		/// Get list of states with a given name
        /// </summary>
        /// <param name="name">acquisition name of the state</param>
        /// <returns>Arraylist of states</returns>
		public IList GetState(string name)
		{
			ArrayList state = new ArrayList();
			// Every component is cast to State, so a component of another type throws here.
			foreach (State mod in this.Components)
			{
				if (mod.AcquisitionName == name || mod.Site.Name == name)
				{
					state.Add(mod);
				}
			}
			return state;
        }

        /// <summary>
        /// Get a state with a given name and passed filter provider
        /// </summary>
        /// <param name="name">acquisition name of the state</param>
        /// <param name="filterProvider">filter provider</param>
        /// <returns></returns>
        public State GetState(string name, IFilterProvider filterProvider)
        {
            object filterComponent = filterProvider.ApplyFilter(GetState(name));
            if (filterComponent != null)
            {
                return filterComponent as State;
            }
            else
            {
                return null;
            }

        }

        /// <summary>
		/// Check whether the given state is a full state,
		/// i.e. it is not found or it has no paths
        /// </summary>
        /// <param name="stateName">Name of the state</param>
        /// <param name="filterProvider">Filter provider</param>
        /// <returns>TRUE/FALSE</returns>
        public virtual bool IsFullState(string stateName, IFilterProvider filterProvider)
        {
            State state = GetState(stateName, filterProvider);
            // A state that is missing or filtered out is treated as full, the same as one with no
            // paths.
            if (state == null || state.Paths.Count == 0)
            {
                return true;
            }

            return false;
        }

		/// <summary>
		/// Check whether the given path with the state already connected to other paths
		/// check for full state
		/// </summary>
		/// <param name="currentPath">Path Name</param>
		/// <param name="otherConnectedPaths">Otherconnected paths</param>
		/// <param name="currentTestConnectionState">Current State</param>
		/// <param name="filterProvider">State Filter Provider</param>
		/// <param name="testConnectionState">State</param>
		/// <returns>true/False</returns>
        public virtual bool CheckForFullState(Path currentPath, Path[] otherConnectedPaths,
            string currentTestConnectionState, IFilterProvider filterProvider, out State testConnectionState)
		{
			testConnectionState = null;
			// State.CheckForFullState compares by path name, so the other paths are reduced to
			// their names first.
			string[] otherPaths = new string[otherConnectedPaths.Length];
			int index = 0;
			foreach (Path path in otherConnectedPaths)
			{
				otherPaths[index++] = path.Name;
			}
			foreach (State state in this.Components)
			{
				// The filter is applied to a one-element list. A non-null result means this state
				// passes the filter.
				if (filterProvider.ApplyFilter(new ArrayList(new State[] { state })) != null)
				{
					// An empty current state means there is no current state, so every state that
					// passes the filter is a candidate. Otherwise the state must be a valid
					// transition from the current one. The transition list is rebuilt for every
					// state in the loop.
					if ((currentTestConnectionState == String.Empty) ||
                        GetValidTransitions(currentPath.Name, currentTestConnectionState, filterProvider).Contains(state))
					{
						// The first candidate in container order that is full for this path wins
						// and is returned through the out parameter. When none is found, the out
						// value stays null.
						if (state.CheckForFullState(currentPath.Name, otherPaths))
						{
							testConnectionState = state;
							return true;
						}
						else
						{
							continue;
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Check whether the path should be restricted for the transition
		/// based on the current test connection state
		/// </summary>
		/// <param name="connectionPath">connection path</param>
		/// <param name="currentTestConnectionState">current test connection state</param>
		/// <param name="filterProvider">Filter Provider</param>
		/// <returns>true/false</returns>
        public virtual bool IsValidTransition(string connectionPath,
            string currentTestConnectionState, IFilterProvider filterProvider)
		{
			// Get Current TestConnectionState State Detail
			State currentConnectionState = GetState(currentTestConnectionState, filterProvider);

			// Check Current Transition Restriction
            if (currentConnectionState == null)
            {
                // An unknown current state, including one the filter rejects, places no
                // restriction on any path.
                return true;
            }

			// This returns true at the first state that is unrestricted, or restricted but
			// accepted. It returns false only when every state is restricted and rejected.
			foreach (State state in this.Components)
			{
				// If RestrictTransition is true for the target state,
				// then filter all the states from the current test connection state
				if (state.RestrictTransition)
				{
					// A restricted state is rejected if it fails the filter, has no transition
					// from the current state, or lacks the path. Unrestricted states are never
					// filtered.
					if ((filterProvider.ApplyFilter(new ArrayList(new State[] { state })) == null) ||
						(!state.StateTransitions.IsTransitionExists(currentTestConnectionState, filterProvider) || 
						(!state.Paths.Contains(connectionPath))))
					{
						continue;
					}

				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Gets valid transition states from the current test connection state
		/// This function will just eliminate the targeted(not current state) state if
		/// it is not supporting the transition to the given test connection state
		/// </summary>
		/// <param name="connectionPath">connection path</param>
		/// <param name="currentTestConnectionState"> current test connection state</param>
		/// <param name="filterProvider">Filter Provider</param>
		/// <returns>ArrayList of valid transition states</returns>
        public virtual ArrayList GetValidTransitions(string connectionPath,
            string currentTestConnectionState, IFilterProvider filterProvider)
		{
			// Get Current TestConnectionState State Detail
			State currentConnectionState = GetState(currentTestConnectionState, filterProvider);

			ArrayList ret = new ArrayList();
            if (currentConnectionState == null)
            {
                // return all section of full sub states if current connection state is null
                ret.AddRange(Components);
                return ret;
            }

			// Check Current Transition Restriction
            foreach (State state in this.Components)
			{
				// If RestrictTransition is true for the target state,
				// then filter all the states from the current test connection state
				if (state.RestrictTransition)
				{
					// These are the same rejection rules as in IsValidTransition. Unrestricted
					// states are always kept without consulting the filter.
					if ((filterProvider.ApplyFilter(new ArrayList(new State[] { state })) == null) ||
						(!state.StateTransitions.IsTransitionExists(currentTestConnectionState, filterProvider) ||
						!(state.Paths.Contains(connectionPath))))
					{
						continue;
					}
				}
				ret.Add(state);
			}

			return ret;
		}

        #endregion
	}
}
