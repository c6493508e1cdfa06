using System;

namespace Agilent.TMAdapters.Services.Station
{
	/// <summary>
	/// Connection Initialized Event Arguments: the requestor and the state it was initialized to.
	/// </summary>
	public class ConnectionInitializedEventArgs : EventArgs
	{
		/// <summary>
		/// Both values are fixed at construction and are not checked for null or empty.
		/// </summary>
		private readonly object m_requestor;
		private readonly string m_initialStateName;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="requestor">The requestor being initialized</param>
		/// <param name="initialStateName">The initial state name ("" keeps the current state)</param>
		public ConnectionInitializedEventArgs(object requestor, string initialStateName)
		{
			m_requestor = requestor;
			m_initialStateName = initialStateName;
		}

		/// <summary>
		/// The requestor being initialized
		/// </summary>
		public object Requestor
		{
			get { return m_requestor; }
		}

		/// <summary>
		/// The initial state name
		/// </summary>
		public string InitialStateName
		{
			get { return m_initialStateName; }
		}
	}
}
