using System;
using System.Collections;

using Agilent.TMDeveloper.ComponentModel.Connections;
using Agilent.TMDeveloper.ComponentModel;

namespace Agilent.TMAdapters.Services.Station
{
	/// <summary>
	/// This class tracks the path and test connection state information.
	/// </summary>
	public class ConnectionStateStore
	{
		#region member variables
		/// <summary>
		/// Stores connection points per state.
		/// </summary>
		private readonly ConnectionPointCollection m_connectionPointStore = new ConnectionPointCollection();
		/// <summary>
		/// keeps track of current paths and actions performed for them
		/// </summary>
		private readonly Hashtable m_currentStateActionPaths = new Hashtable();

        /// <summary>
        /// FR3084352: checkin == Is in a new state
        /// True means the filter provider need to re-evaluate the state.
        /// it is reset to false when a path is added
        /// and must be set to true when the SetState function is called every time
        /// </summary>
        private bool inNewState = true;

        /// <summary>
        /// Hashmap of substates
        /// </summary>
        private readonly Hashtable m_subStates = new Hashtable();
		/// <summary>
		/// keeps track of changes in states.
		/// </summary>
		private readonly Hashtable m_toRemoveStates = new Hashtable();

		/// <summary>
		/// Current test connection state
		/// </summary>
		private string m_currentTestConnectionState = string.Empty;

		/// <summary>
		/// Previous test connection state
		/// </summary>
		private string m_previousTestConnectionState = string.Empty;
		#endregion
		#region private classes
        /// <summary>
        /// Sub State Details
        /// </summary>
        public class SubState
		{
            /// <summary>
            /// Connection Module reference
            /// </summary>
            private readonly ConnectionModule m_connectionModule;
			
            /// <summary>
            /// Connection path
            /// </summary>
            private readonly Path m_connPath;
			
            /// <summary>
            /// true if path is part of current state
            /// </summary>
            private bool m_partOfCurrentState = false;
			
            /// <summary>
            /// Request complete
            /// </summary>
            private bool m_requestComplete = false;

            #region public methods
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="connModule">Connection module</param>
            /// <param name="connPath">Connection Path</param>
            public SubState(ConnectionModule connModule, Path connPath)
			{
				this.m_connectionModule = connModule;
				this.m_connPath = connPath;
			}
			#endregion
			#region public properties
            /// <summary>
            /// Get connection path
            /// </summary>
            public Path ConnectionPath
			{
				get
				{
					return this.m_connPath;
				}
			}

            /// <summary>
            /// Get the connection module
            /// </summary>
            public ConnectionModule ConnectionModule
			{
				get
				{
					return this.m_connectionModule;
				}
			}

            /// <summary>
            /// Whether the path is part of current state
            /// </summary>
            public bool PartOfCurrentState
			{
				get
				{
					return this.m_partOfCurrentState;
				}
				set
				{
					this.m_partOfCurrentState = value;
				}
			}

            /// <summary>
            /// Whether the request is complete
            /// </summary>
            public bool RequestComplete
			{
				get
				{
					return this.m_requestComplete;
				}
				set
				{
					this.m_requestComplete = value;
				}
			}
			#endregion
		}
		#endregion

		#region public methods
        /// <summary>
        /// Last test connection state
        /// </summary>
		public virtual string CurrentTestConnectionState
		{
			get
			{
				return this.m_currentTestConnectionState;
			}
		}

        /// <summary>
        /// Previous test connection state
        /// </summary>
		public virtual string PreviousTestConnectionState
		{
			get
			{
				return this.m_previousTestConnectionState;
			}
		}

        /// <summary>
        /// Failure count
        /// </summary>
		public int RetryCount
		{
			get
			{
				return this.m_retryCount;
			}
		}

        /// <summary>
        /// Redirected connection points
        /// </summary>
        public ConnectionPointCollection ConnectionPoints
		{
			get
			{
				return this.m_connectionPointStore;
			}
		}

        /// <summary>
        /// Connection paths
        /// </summary>
        public Path[] ConnectionPaths
		{
			get
			{
				// The order follows Hashtable enumeration, which is unspecified.
				Path[] connPaths = new Path[m_subStates.Count];

				int index = 0;
				foreach (DictionaryEntry entry in m_subStates)
				{
					connPaths[index] = (entry.Key as Path);
					index++;
				}

				return connPaths;
			}
		}

        /// <summary>
        /// Failure Count
        /// </summary>
		private int m_retryCount = 0;
		/// <summary>
		/// Every set to true adds one to the retry count, even when Failure is already true. The
		/// count is reset only when SetState sees a different state name.
		/// </summary>
		private bool m_setFailure = false;
		/// <summary>
		/// Reading Failure does not change the retry count.
		/// </summary>
		public virtual bool Failure
		{
			get
			{
				return this.m_setFailure;
			}
			set
			{
				if (value)
				{
					this.m_retryCount++;
				}
				this.m_setFailure = value;
			}
		}

        /// <summary>
        /// Initialize redirected connection points
        /// </summary>
        /// <param name="connectionPoints"></param>
        public void InitConnectionPoints(ConnectionPointCollection connectionPoints)
		{
			// The store is replaced, not merged.
			m_connectionPointStore.Clear();
			foreach (ConnectionPoint point in connectionPoints)
			{
				m_connectionPointStore.Add(point);
			}
		}
        
        /// <summary>
        /// Remove any existing connection connections
        /// </summary>
        /// <param name="connectionPoints"></param>
        public virtual void RemoveConnectionPoints(ConnectionPointCollection connectionPoints)
		{
			foreach (ConnectionPoint point in connectionPoints)
			{
                if (m_connectionPointStore.Contains(point))
                {
                    m_connectionPointStore.Remove(point);
                }
			}
        }

        /// <summary>
        /// Add new connection points
        /// </summary>
        /// <param name="connectionPoints"></param>
        public virtual void AddConnectionPoints(ConnectionPointCollection connectionPoints)
        {
            // Store points with both ends unconnected are kept. A point with one unconnected end
            // is dropped only if the incoming collection contains it. A fully connected point is
            // dropped if the incoming collection contains any part of it.
            ArrayList disconnectedPoints = new ArrayList();
            foreach (ConnectionPoint connPoint in m_connectionPointStore)
            {
                if (connPoint.Point1.IsUnconnected && connPoint.Point2.IsUnconnected)
                {
                    // Both lines are unconnected.
                }
                else if (connPoint.Point1.IsUnconnected || connPoint.Point2.IsUnconnected)
                {
                    if (connectionPoints.Contains(connPoint))
                    {
                        if (!disconnectedPoints.Contains(connPoint))
                        {
                            disconnectedPoints.Add(connPoint);
                        }
                    }
                }
                else if (connectionPoints.ContainsPart(connPoint))
                {
                    if (!disconnectedPoints.Contains(connPoint))
                    {
                        disconnectedPoints.Add(connPoint);
                    }
                }
            }

            // FR3084352: 1. Module config 
            // The state filter must absolutely exclude all illegal states
            // Here all illegal (point only, disconnected points and new new connectionPoints)
            // must been eclude in the new connection point store m_connectionPointStore.
            ArrayList toRemovePaths = new ArrayList();
            foreach (ConnectionPoint point in disconnectedPoints)
            {
                //
                // All subpaths that have these points and are part of the current test
                // connection collection are also removed.
                //
                m_connectionPointStore.Remove(point);

                // A substate is dropped when its path uses a dropped point, unless its whole point
                // collection equals the incoming collection. Each path is listed once.
                foreach (SubState substate in m_subStates.Values)
                {
                    // FR3084352:
                    // Because module has configurations, we can't simply remove the matching points.
                    // We must check whether the point are also matching the collection.
                    // If not, remove from the connectionPoints list.
                    // If all ConnectionPoints are unmatched. This means the path are disconnected.
                    //Even subconnectionpath is part of Connection Collection, we remove it
                    //once the disconnected point is within the collection.
                    if (substate.ConnectionPath.ConnectionPoints.Contains(point) &&
                        !toRemovePaths.Contains(substate.ConnectionPath) && (!connectionPoints.Equals(substate.ConnectionPath.ConnectionPoints)))
                    {
                        toRemovePaths.Add(substate.ConnectionPath);
                    }
                }
            }

            // After collect all unmatched paths, start remove from the substate list
            foreach (object removePath in toRemovePaths)
            {
                // Removal is deferred to this loop because a Hashtable cannot be changed while its
                // Values are being enumerated.
                m_subStates.Remove(removePath);
            }
            // Next add new connection points.
            foreach (ConnectionPoint point in connectionPoints)
            {
                if (!point.Point1.IsUnconnected && 
                    !point.Point2.IsUnconnected)
                {
                    // We don't want to add points where either one of the points is unconnected.
                    m_connectionPointStore.Add(point);
                }
            }
        }
        /// <summary>
        /// Method to get the paths in the current state.
        /// </summary>
        /// <param name="connectionObjects">Connection Objects in the state.</param>
        /// <returns>Paths in the current state.</returns>
        public virtual Path[] GetCurrentStatePaths(out ConnectionModule[] connectionObjects)
        {
            // Get list of paths.
            ArrayList connPaths = new ArrayList();
            ArrayList modules = new ArrayList();
            foreach (DictionaryEntry entry in m_subStates)
            {
                if (((SubState)entry.Value).PartOfCurrentState)
                {
                    connPaths.Add(entry.Key);
                    modules.Add(((SubState)entry.Value).ConnectionModule);
                }
            }

            // 
            // Sorting the modules with the locator. This makes sure that
            // the modules are connected in a sequence. For example, in case 
            // of calibration and verfication, the module at locator 0
            // should be the last module to get connected.
            // 
            try
            {
                // Array.Sort with two arrays sorts the modules as keys and moves each path with
                // its module, which keeps the pairs aligned. If the comparer throws, nothing has
                // been reassigned yet, so the unsorted order is kept.
                object[] sortedModules = modules.ToArray(), sortedPaths = connPaths.ToArray();
                Array.Sort(sortedModules, sortedPaths, new LocatorComparer());
                modules = new ArrayList(sortedModules);
                connPaths = new ArrayList(sortedPaths);

                // LocatorComparer sorts by ascending Locator length, so reversing puts the longest
                // locator first. For example, locators of lengths 3 and 1 end up in the order 3,
                // 1, so the shorter one connects last.
                modules.Reverse(0, modules.Count);
                connPaths.Reverse(0, modules.Count);
            }
            catch
            {
                // All or none of the paths are from a non-module.
            }


            // Modules can be null for paths registered without one. Their order matches the
            // returned paths index for index.
            connectionObjects = modules.ToArray(typeof(ConnectionModule)) as ConnectionModule[];
            return connPaths.ToArray(typeof(Path)) as Path[];
        }

		/// <summary>
		/// Unlike GetCurrentStatePaths, this returns every entry of the action list filled by
		/// SetCurrentStatePaths, without filtering on PartOfCurrentState.
		/// </summary>
		public virtual Path[] GetCurrentActionPaths(out ConnectionModule[] connectionObjects)
		{
			ArrayList connPaths = new ArrayList();
			ArrayList modules = new ArrayList();
			foreach (DictionaryEntry entry in m_currentStateActionPaths)
			{
				connPaths.Add(entry.Key);
				modules.Add(((SubState)entry.Value).ConnectionModule);
			}

			// 
			// Sorting the modules with the locator. This makes sure that
			// the modules are connected in a sequence. For example, in case 
			// of calibration and verfication, the module at locator 0
			// should be the last module to get connected.
			// 
			try
			{
				object[] sortedModules = modules.ToArray(), sortedPaths = connPaths.ToArray();
				Array.Sort(sortedModules, sortedPaths, new LocatorComparer());
				modules = new ArrayList(sortedModules);
				connPaths = new ArrayList(sortedPaths);

				modules.Reverse(0, modules.Count);
				connPaths.Reverse(0, modules.Count);
			}
			catch
			{
				// All or none of the paths are from a non-module.
			}


			connectionObjects = modules.ToArray(typeof(ConnectionModule)) as ConnectionModule[];
			return connPaths.ToArray(typeof(Path)) as Path[];
		}

        /// <summary>
        /// Get list of paths to remove.
        /// </summary>
        /// <param name="connectionObjects"></param>
        /// <returns></returns>
        public virtual Path[] GetRemovedPaths(out ConnectionModule[] connectionObjects)
        {
            // While Failure is set, both results are null rather than empty arrays, so callers
            // must check for null.
            if (m_setFailure)
            {
                connectionObjects = null;
                return null;
            }
            Path[] connPaths = new Path[m_toRemoveStates.Count];
            connectionObjects = new ConnectionModule[m_toRemoveStates.Count];

            int index = 0;

            foreach (DictionaryEntry entry in m_toRemoveStates)
            {
                connPaths[index] = (entry.Key as Path);
                connectionObjects[index] = (entry.Value as SubState).ConnectionModule;
                index++;
            }
            return connPaths;
        }

        /// <summary>
        /// Verifies if the path is already connected. Used by the state filter to
        /// check if the module has to be resurrected from the sub states list rather
        /// than locking the modules again.
        /// </summary>
        /// <param name="connPath"></param>
        /// <returns></returns>
        public virtual bool IsPathConnected(Path connPath)
		{
			if (m_subStates.Contains(connPath))
			{
				return true;
			}
			return false;
		}

        /// <summary>
        /// Removes a path an its connection points from the state store.
        /// </summary>
        /// <param name="connPath"></param>
        public virtual void RemovePath(ConnectionModule module, Path connPath)
        {
            // Reset the "paths to be disconnected" as the new state is already set.
            if (inNewState)
            {
                // The first RemovePath or AddPath after SetState or Clear empties the pending
                // removal and action lists. Only AddPath resets inNewState, so successive
                // RemovePath calls keep clearing them until a path is added.
                m_toRemoveStates.Clear();
                m_currentStateActionPaths.Clear();
            }

            if (m_subStates.Contains(connPath))
            {
                m_subStates.Remove(connPath);
                // The path's points are removed by exact match. Points not in the store are
                // skipped.
                RemoveConnectionPoints(connPath.ConnectionPoints);
            }
            else
            {
                // Removing a path that is not tracked throws instead of being ignored.
                throw new Agilent.TMDeveloper.ComponentModel.Exceptions.ConnectionNotEstablishedException(
                    string.Format(Agilent.TMAdapters.Standard.Properties.Resources.NotConnectedYet,
                    connPath));
            }
        }

        /// <summary>
        /// Adds a connection path with the connection points to be added to the store.
        /// </summary>
        /// <param name="connPath"></param>
        /// <param name="module"></param>
        /// <param name="exclusionPaths"></param>
        public virtual void AddPath(ConnectionModule module, Path connPath, Path[] exclusionPaths)
        {
            // Reset the "paths to be disconnected" as the new state is already set.
            if (inNewState)
            {
                m_toRemoveStates.Clear();
                // FR3084352: clear the store need to reevaluate for the next time,
                m_currentStateActionPaths.Clear();
            }

            //
            // Always reset inNewState to false if a path is added.
            // A GetCurrentXXXPaths* function may be invoked without changing state.
            // In such case, though a AddPath will be invoke for each path, 
            // since the new state flag is not set, the function thinks no state change
            // has happened. But what if such state actually contains new paths?
            // The program will be confused and to prevant this scenario, the flag
            // is reset for every new path addition.
            //
            inNewState = false;

            if (m_subStates.Contains(connPath))
            {
                SubState orgState = (m_subStates[connPath] as SubState);
                // A substate whose module is null or different is rebuilt for the new module. The
                // PartOfCurrentState and RequestComplete flags are carried over.
                if (orgState.ConnectionModule == null || orgState.ConnectionModule != module)
                {
                    //
                    // The path has been replaced by a synthetic/simulated module.
                    // Emulate by removing path and adding again?
                    //
                    SubState newState = new SubState(module, connPath);
                    newState.PartOfCurrentState = orgState.PartOfCurrentState;

                    // An already completed request is reported to the new module as Connected, so
                    // it does not wait for a connect that will not come.
                    if (orgState.RequestComplete)
                    {
                        module.SetStatus(ConnectionStatus.Connected, connPath, 0);
                    }
                    newState.RequestComplete = orgState.RequestComplete;

                    // Remove then Add, because Hashtable.Add throws on a key that already exists.
                    m_subStates.Remove(connPath);
                    m_subStates.Add(connPath, newState);
                }
            }
            else
            {
                m_subStates.Add(connPath, new SubState(module, connPath));
            }

            //
            // If there is an exclusion list and it is currently "connected", remove that
            // path from the sub states so that Module.Disconnect will not be invoked.
            //

            if (exclusionPaths == null)
            {
                return;
            }

            // Tracked exclusion paths other than connPath move from the substates to the removal
            // list. Adding a path already queued since the last clear throws.
            foreach (Path exclusionPath in exclusionPaths)
            {
                if (exclusionPath != connPath)
                {
                    if (m_subStates.Contains(exclusionPath))
                    {
                        m_toRemoveStates.Add(exclusionPath, m_subStates[exclusionPath]);
                        m_subStates.Remove(exclusionPath);
                    }
                }
            }

        }

        /// <summary>
        /// Remove all the path information and set the current state to the default state.
        /// </summary>
        public virtual void Clear()
		{
            // Force to refresh the states.
            inNewState = true;

            // Clear keeps the previous state name, the retry count and the Failure flag.
            m_subStates.Clear();
            m_toRemoveStates.Clear();
            m_currentStateActionPaths.Clear();
            m_currentTestConnectionState = String.Empty;
            m_connectionPointStore.Clear();
        }
		/// <summary>
		/// connectionPaths must not be null. All PartOfCurrentState flags are cleared first, so
		/// only the given paths are marked afterwards.
		/// </summary>
		public virtual void SetCurrentStatePaths(Path[] connectionPaths)
		{
			//
			// Set all current state paths to false
			//
			foreach (DictionaryEntry entry in m_subStates)
			{
				((SubState)entry.Value).PartOfCurrentState = false;
			}

            // A tracked path goes to the action list when its request is not complete, or for
            // every path while Failure is set. Each path is listed once.
            foreach (Path connPath in connectionPaths)
            {
                // Get the substate
                if (m_subStates.Contains(connPath))
                {
                    SubState substate = (m_subStates[connPath] as SubState);
                    substate.PartOfCurrentState = true;

                    //
                    // If this is part of the current state and this path is not complete,
                    // add this to the "To Do" list.
                    //
                    if ((!substate.RequestComplete || m_setFailure)
                        && !m_currentStateActionPaths.Contains(connPath))
                    {
                        m_currentStateActionPaths.Add(connPath, m_subStates[connPath]);
                    }
                }
                else
                {
                    // Create a new substate and mark it as part of the current state.
                    SubState substate = new SubState(null, connPath);
                    // An unknown path is tracked with a null module and always needs action.
                    m_subStates.Add(connPath, substate);
                    substate.PartOfCurrentState = true;

                    if (!m_currentStateActionPaths.Contains(connPath))
                    {
                        m_currentStateActionPaths.Add(connPath, substate);
                    }
                }
            }
        }
        /// <summary>
        /// A null connectionPaths only updates the state name. Setting inNewState makes the next
        /// AddPath or RemovePath clear the pending lists.
        /// </summary>
        public virtual void SetState(Object requestor, string currentTestConnectionState,
            Path[] connectionPaths)
        {
            if (connectionPaths != null)
            {
                foreach (Path connPath in connectionPaths)
                {
                    // Paths not yet tracked are not marked complete, but their points are still
                    // added to the store.
                    if (m_subStates.Contains(connPath))
                    {
                        (m_subStates[connPath] as SubState).RequestComplete = true;
                    }

                    AddConnectionPoints(
                        // Check to see if we need to redirect to another site
                        RedirectedConnectionPoints(requestor, connPath.ConnectionPoints));
                }
            }
            // If the states if different, then set the previous state.
            if (currentTestConnectionState != m_currentTestConnectionState)
            {
                // The retry count restarts only on a change of state name. Repeating the same
                // state keeps the count.
                m_retryCount = 0;
                m_previousTestConnectionState = m_currentTestConnectionState;
            }
            m_currentTestConnectionState = currentTestConnectionState;

            // FR3084352: remember we are having a new state
            // all calculation need to be invoked in next time
            // check GetCurrentStatePaths and GetCurrentActionPaths
            inNewState = true;
        }

        /// <summary>
        /// With no IResourceNameService, the input collection itself is returned. Otherwise a new
        /// collection is built with resolved asset names, the same port names and the same IsManual
        /// flag.
        /// </summary>
        private ConnectionPointCollection RedirectedConnectionPoints(Object requestor,
            ConnectionPointCollection points)
        {
            ConnectionPointCollection retVal = new ConnectionPointCollection();
            IResourceNameService resourceNameService =
                Agilent.TMFramework.ComponentModel.Utility.TmDefaultServiceProvider.GetService<IResourceNameService>(requestor);

            if (resourceNameService == null)
            {
                return points;
            }

            foreach (ConnectionPoint cp in points)
            {
                string point1Name = resourceNameService.Resolve(ResourceKind.ConnectionObject, requestor, cp.Point1.AssetName);
                string point2Name = resourceNameService.Resolve(ResourceKind.ConnectionObject, requestor, cp.Point2.AssetName);
                retVal.Add(new ConnectionPoint(new PathEnd(point1Name, cp.Point1.PortName), new PathEnd(point2Name, cp.Point2.PortName), cp.IsManual));
            }

            return retVal;
        }

        public virtual bool IsActionRequired(Object requestor, string newState, Path[] connectionPaths)
        {
            // The checks are ordered: Failure always requires action, then an unchanged state name
            // never does, then a null or empty path list always does.
            if (m_setFailure)
            {
                return true;
            }


            if (newState == CurrentTestConnectionState)
            {
                return false;
            }

            bool actionReq = false;

            if (connectionPaths == null || connectionPaths.Length == 0)
            {
                return true;
            }

            // The loop does not stop at the first hit, so every unknown path is registered with a
            // null module as a side effect.
            foreach (Path connPath in connectionPaths)
            {
                if (m_subStates.Contains(connPath))
                {
                    // A tracked path needs action only when its request is incomplete and it
                    // either has no points or its redirected points are not all in the store.
                    if (!((SubState)m_subStates[connPath]).RequestComplete &&
                        (connPath.ConnectionPoints.Count <= 0 ||
                        !ContainsCollection(m_connectionPointStore, RedirectedConnectionPoints(requestor, connPath.ConnectionPoints))))
                    {
                        actionReq = true;
                    }
                }
                else
                {
                    if (connPath.ConnectionPoints.Count <= 0 ||
                        !ContainsCollection(m_connectionPointStore, RedirectedConnectionPoints(requestor, connPath.ConnectionPoints)))
                    {
                        actionReq = true;
                    }
                    m_subStates.Add(connPath, new SubState(null, connPath));
                }
            }

            return actionReq;
        }
        #endregion
        #region private methods
        /// <summary>
        /// An empty p2 gives true. Any point in p2 with an unconnected end gives false.
        /// </summary>
        private bool ContainsCollection(ConnectionPointCollection p1, ConnectionPointCollection p2)
        {
            foreach (ConnectionPoint point in p2)
            {
                if (point.Point1.IsUnconnected || point.Point2.IsUnconnected)
                {
                    // This means that the ConnectionPoint is met for all paths. 
                    // So if p1 doesn't contain this point, we return false/
                    return false;
                } 
 				if (!p1.Contains(point))
				{
					return false;
				}
			}
			return true;
		}

        /// <summary>
        /// FR3084352: Checking out a non-existing module for loopback shows two user prompts for search
        /// Local class which compare the parent based on the locator
        /// </summary>
        class LocatorComparer : IComparer
        {
            // Flag indicate whether the comparison is the module or path?
            // If true, the comparison is path
            // If false, the comparison is module
            private readonly bool m_isPathComparision;
            /// <summary>
            /// Constructor, default it's module comparison
            /// </summary>
            public LocatorComparer()
                : this(false)
            { }
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="isPath">flag indicate whether the comparison is the module or path?
            /// If true, the comparison is path, if false, the comparison is module. </param>
            public LocatorComparer(bool isPath)
            {
                // The parameterless constructor compares modules. Path mode compares each Path's
                // Module.
                m_isPathComparision = isPath;
            }
            #region IComparer Members

            int IComparer.Compare(object x, object y)
            {
                // Null sorts before any value.
                if (x == null)
                {
                    return -1;
                }

                if (y == null)
                {
                    return 1;
                }

                // Depends on the comparison type, return the comparison result.
                if (m_isPathComparision)
                {
                    return Compare((x as Path).Module, (y as Path).Module);
                }
                else
                {
                    return Compare(x as Agilent.TMFramework.ComponentModel.ITmComponent,
                                   y as Agilent.TMFramework.ComponentModel.ITmComponent);
                }
            }

            #endregion

            public int Compare(Agilent.TMFramework.ComponentModel.ITmComponent x, Agilent.TMFramework.ComponentModel.ITmComponent y)
            {
                // A null Locator sorts first. Only Locator lengths are compared, so "12" is
                // greater than "3", and equal lengths compare as 0 with no stable order.
                if (x.Locator == null)
                {
                    return -1;
                }

                if (y.Locator == null)
                {
                    return 1;
                }

                return Comparer.Default.Compare(x.Locator.Length, y.Locator.Length);
            }
        }        
        #endregion
    }
}
