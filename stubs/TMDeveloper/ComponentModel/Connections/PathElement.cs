// Stand-in for the test executive's framework (not the maker's code): an asset on a path (a cable, an adapter, a switch) and the ends it joins.
using System.Collections.Generic;

namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public class PathElement
    {
        private readonly List<PathEnd> m_ends = new List<PathEnd>();

        public string AssetName { get; set; }

        /// <summary>The element is connected by hand by the operator.</summary>
        public bool IsManual { get; set; }

        public List<PathEnd> Ends
        {
            get { return m_ends; }
        }

        public bool IsConnectedTo(PathEnd end)
        {
            return m_ends.Contains(end);
        }
    }
}
