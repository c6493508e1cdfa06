// Stand-in for the test executive's framework (not the maker's code): an asset's model, serial number and installed options.
using System.Collections.Generic;

namespace Agilent.TMDeveloper.ComponentModel
{
    public class ManufacturerInformation
    {
        private readonly List<string> m_options = new List<string>();

        public string Model { get; set; }
        public string Serial { get; set; }

        public List<string> Options
        {
            get { return m_options; }
        }
    }
}
