// Stand-in for the test executive's framework (not the maker's code): the driving and specification data service.
using System.Data;

namespace Agilent.TMDeveloper.ComponentModel.Services.Data
{
    /// <summary>The data service: its adapters by name, and the layout of their catalogs.</summary>
    public class TmDataManager
    {
        private readonly AdapterCollection<TmDataAdapter> adapters = new AdapterCollection<TmDataAdapter>();

        public AdapterCollection<TmDataAdapter> Adapters
        {
            get { return adapters; }
        }

        /// <summary>An empty catalog: one table with a column per catalogued header field.</summary>
        public static DataSet CreateFormattedDataSet()
        {
            DataTable table = new DataTable("Data");
            foreach (string name in new[] { "Identifier", "Adapter", "AdapterKey", "Description", "Version", "TypeName", "AssemblyName" })
                table.Columns.Add(name, typeof(string));
            table.Columns.Add("ResourceKind", typeof(object));
            DataSet catalog = new DataSet("DataCatalog");
            catalog.Tables.Add(table);
            return catalog;
        }
    }
}
