namespace Agilent.TMAdapters.Services.Data
{
	public enum TmDataComponentSerializerVersion
	{
		Version_1_0,
		Version_2_0
	}

}
