// Stand-in for the test executive's framework (not the maker's code): the base of the calibration data adapters.
using System;
using System.Data;

namespace Agilent.TMDeveloper.ComponentModel.Services.Data
{
    /// <summary>Base of the adapters the CalibrationDataManager fetches, stores and invalidates calibration data through.</summary>
    public abstract class CalibrationDataAdapter : DataAdapter
    {
        public abstract bool NeedsRefresh { get; }

        protected abstract object GetData(object requestor, CalibrationDataRequest request);

        protected abstract object GetDataByKey(string adapterDataKey, Type calDataType);

        protected abstract bool SetData(object requestor, object calibrationData, StorageFlags flags);

        protected abstract void Refresh();

        protected abstract DataSet GetCatalog();

        protected abstract void InvalidateDataByKey(string adapterDataKey);

        protected abstract void InvalidateData(object requestor, CalibrationDataRequest request, StorageFlags flags);

        protected abstract void InvalidateData(object requestor, object calibrationData);
    }
}
