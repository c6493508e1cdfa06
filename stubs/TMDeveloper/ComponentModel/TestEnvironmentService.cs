// Stand-in for the test executive's framework (not the maker's code): the host's test environment, holding the unit under test.
namespace Agilent.TMDeveloper.ComponentModel
{
    public class TestEnvironmentService : ITestEnvironmentService
    {
        public object UnitUnderTest { get; set; }
    }
}
