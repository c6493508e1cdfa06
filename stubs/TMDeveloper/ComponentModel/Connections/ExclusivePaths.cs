// Stand-in for the test executive's framework (not the maker's code): a set of paths of which only one may be connected at a time.
namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public class ExclusivePaths
    {
        private readonly PathNameCollection m_paths = new PathNameCollection();

        public string Name { get; set; }

        public PathNameCollection Paths
        {
            get { return m_paths; }
        }
    }
}
