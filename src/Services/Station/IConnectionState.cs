using Agilent.TMDeveloper.ComponentModel.Connections;

namespace Agilent.TMAdapters.Services.Station
{
	/// <summary>
	/// Interface for RuntimeConnections State transition
	/// </summary>
	public interface IConnectionState
	{
		/// <summary>
		/// Called when a State is reached.
		/// </summary>
		/// <param name="sender">Object which calls the method</param>
		/// <param name="state">State reached</param>
		void StateReached(object sender, State state);
	}
}
