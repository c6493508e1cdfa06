// Stand-in for the test executive's framework (not the maker's code): the kinds of resources the framework names.
namespace Agilent.TMDeveloper.ComponentModel
{
    public enum ResourceKind
    {
        ASSET,
        ConnectionObject,
        DataType,
        DrivingData,
        CalibrationData
    }
}
