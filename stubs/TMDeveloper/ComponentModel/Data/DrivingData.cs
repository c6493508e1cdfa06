// Stand-in for the test executive's framework (not the maker's code): driving data.
namespace Agilent.TMDeveloper.ComponentModel.Data
{
    /// <summary>Data that drives a test: fixed values and a table of rows.</summary>
    public class DrivingData : TmDataComponent
    {
    }
}
