/*
 * Five kinds of connection source: state, transition, module, path, disconnect path.
 */
namespace Agilent.TMAdapters.Services.Station
{
	public enum SourceTypeEnum
	{
		TestConnectionState,
		Transition,
		Module,
		Path,
		DisconnectPath
	}
}
