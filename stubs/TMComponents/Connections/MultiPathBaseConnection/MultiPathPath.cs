// Stand-in for the test executive's framework (not the maker's code): a path of a multi-path module, with the identifier of its channel.
using Agilent.TMDeveloper.ComponentModel.Connections;

namespace Agilent.TMComponents.Connections.MultiPathBaseConnection
{
    public class MultiPathPath : Path
    {
        public MultiPathPath()
        {
            Identifier = string.Empty;
        }

        public string Identifier { get; set; }
    }
}
