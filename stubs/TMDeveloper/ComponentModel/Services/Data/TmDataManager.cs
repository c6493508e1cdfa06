// Stand-in for the test executive's framework (not the maker's code): the driving and specification data service.
using System;
using System.Data;
using Agilent.TMDeveloper.ComponentModel.Exceptions;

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

        /// <summary>Loads the data through the first adapter that finds it.</summary>
        public object GetData(object requestor, string identifier, Type type)
        {
            return adapters.FirstFound(adapter => adapter.GetData(requestor, identifier, type),
                new DataComponentNotFoundException(identifier));
        }

        /// <summary>Stores the data through the first adapter that takes it.</summary>
        public bool SetData(object requestor, string identifier, object data)
        {
            foreach (TmDataAdapter adapter in adapters)
                if (adapter.SetData(requestor, identifier, data))
                    return true;
            return false;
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
