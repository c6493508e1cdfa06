// Stand-in for the test executive's framework (not the maker's code): the description of a station asset (an instrument, a fixture, the unit under test).
namespace Agilent.TMDeveloper.ComponentModel
{
    public class AssetDescriptor
    {
        private ManufacturerInformation m_manufacturerInformation = new ManufacturerInformation();

        public string Name { get; set; }

        public ManufacturerInformation ManufacturerInformation
        {
            get { return m_manufacturerInformation; }
            set { m_manufacturerInformation = value; }
        }

        /// <summary>The model, from the manufacturer information.</summary>
        public string Model
        {
            get { return m_manufacturerInformation.Model; }
        }

        /// <summary>The installed options, from the manufacturer information.</summary>
        public string[] Options
        {
            get { return m_manufacturerInformation.Options.ToArray(); }
        }
    }
}
