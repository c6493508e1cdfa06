namespace Agilent.TMAdapters.Services.Station
{
	/// <summary>
	/// Connection Initialized Event Delegate
	/// </summary>
	public delegate void ConnectionInitializedEventHandler(object sender, ConnectionInitializedEventArgs e);
}
