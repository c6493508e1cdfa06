/*
 * Three-way choice of whether all fields must be present: no, yes, or table only.
 */
namespace Agilent.TMAdapters.Services.Data
{
	public enum RequireAllFields
	{
		No,
		Yes,
		TableOnly
	}
}
