// Stand-in for the test executive's framework (not the maker's code): the calibration data service.
using System;
using System.Data;
using Agilent.TMDeveloper.ComponentModel.Exceptions;
using Agilent.TMDeveloper.ComponentModel.Services;

namespace Agilent.TMDeveloper.ComponentModel.Services.Data
{
    /// <summary>The calibration data service: its adapters by name, and the layout of their catalogs.</summary>
    public class CalibrationDataManager
    {
        private readonly AdapterCollection<CalibrationDataAdapter> adapters = new AdapterCollection<CalibrationDataAdapter>();

        public AdapterCollection<CalibrationDataAdapter> Adapters
        {
            get { return adapters; }
        }

        /// <summary>Fetches the best calibration through the first adapter that finds one.</summary>
        public object GetData(object requestor, CalibrationDataRequest request)
        {
            return adapters.FirstFound(adapter => adapter.GetData(requestor, request),
                new DataComponentNotFoundException(Convert.ToString(request.SubjectOfCalibration), request));
        }

        /// <summary>Stores the calibration through the first adapter that takes it.</summary>
        public bool SetData(object requestor, object calibrationData, StorageFlags flags)
        {
            foreach (CalibrationDataAdapter adapter in adapters)
                if (adapter.SetData(requestor, calibrationData, flags))
                    return true;
            return false;
        }

        /// <summary>An empty catalog: one table with a column per catalogued header field.</summary>
        public static DataSet CreateFormattedDataSet()
        {
            DataTable table = new DataTable("CalibrationData");
            foreach (string name in new[] { "SubjectOfCalibration", "Label", "Description", "Version", "Agency", "Procedure", "ProcedureReference", "TraceabilityStatus", "TypeName", "AssemblyName", "Adapter", "AdapterKey" })
                table.Columns.Add(name, typeof(string));
            table.Columns.Add("TimeStamp", typeof(DateTime));
            table.Columns.Add("Expiration", typeof(DateTime));
            table.Columns.Add("Environment", typeof(EnvironmentalConditions));
            table.Columns.Add("UniqueIdentifier", typeof(Guid));
            table.Columns.Add("ResourceKind", typeof(object));
            DataSet catalog = new DataSet("CalibrationDataCatalog");
            catalog.Tables.Add(table);
            return catalog;
        }
    }
}
