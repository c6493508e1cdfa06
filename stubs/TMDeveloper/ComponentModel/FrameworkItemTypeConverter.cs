// Stand-in for the test executive's framework (not the maker's code): shows a framework item's properties in the property grid.
using System.ComponentModel;

namespace Agilent.TMDeveloper.ComponentModel
{
    public class FrameworkItemTypeConverter : ExpandableObjectConverter
    {
    }
}
