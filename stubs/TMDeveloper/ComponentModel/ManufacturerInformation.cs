// Stand-in for the test executive's framework (not the maker's code): manufacturer, model and serial of an asset, and its installed options.
using System.Collections.Generic;

namespace Agilent.TMDeveloper.ComponentModel
{
    /// <summary>Immutable manufacturer/model/serial triple; ToString() is "Manufacturer,Model,Serial".</summary>
    public class ManufacturerInformation
    {
        public ManufacturerInformation()
            : this(string.Empty, string.Empty, string.Empty)
        {
        }

        public ManufacturerInformation(string manufacturer, string model, string serial)
        {
            Manufacturer = manufacturer;
            Model = model;
            Serial = serial;
        }

        public string Manufacturer { get; private set; }

        public string Model { get; private set; }

        public string Serial { get; private set; }

        private readonly List<string> m_options = new List<string>();

        /// <summary>The asset's installed options (e.g. "001").</summary>
        public List<string> Options
        {
            get { return m_options; }
        }

        public ManufacturerInformation SetManufacturer(string manufacturer)
        {
            return new ManufacturerInformation(manufacturer, Model, Serial);
        }

        public ManufacturerInformation SetModel(string model)
        {
            return new ManufacturerInformation(Manufacturer, model, Serial);
        }

        public ManufacturerInformation SetSerial(string serial)
        {
            return new ManufacturerInformation(Manufacturer, Model, serial);
        }

        public override string ToString()
        {
            return Manufacturer + "," + Model + "," + Serial;
        }
    }
}
