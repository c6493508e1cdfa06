// Stand-in for the test executive's framework (not the maker's code): the test environment, which knows the unit under test.
namespace Agilent.TMDeveloper.ComponentModel
{
    public interface ITestEnvironmentService
    {
        /// <summary>The unit under test: an asset (AssetDescriptor) with its model and options; the host sets it.</summary>
        object UnitUnderTest { get; set; }
    }
}
