// Stand-in for the test executive's framework (not the maker's code): specification data.
namespace Agilent.TMDeveloper.ComponentModel.Data
{
    /// <summary>Specification data: fixed values and a table of rows.</summary>
    public class SpecificationData : TmDataComponent
    {
    }
}
