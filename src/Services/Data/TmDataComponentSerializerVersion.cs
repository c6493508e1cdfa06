/*
 * Serializer versions; Version_1_1 and VersionAssemblyBinding share Version_1_0's value, zero.
 */
namespace Agilent.TMAdapters.Services.Data
{
	public enum TmDataComponentSerializerVersion
	{
		Version_1_0,
		Version_2_0,
		Version_1_1 = Version_1_0,
		VersionAssemblyBinding = Version_1_0
	}

}
