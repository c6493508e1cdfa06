// Stand-in for the test executive's framework (not the maker's code): the base of the driving and specification data adapters.
using System;
using System.Data;
using Agilent.TMDeveloper.ComponentModel.Data;

namespace Agilent.TMDeveloper.ComponentModel.Services.Data
{
    /// <summary>Base of the adapters the TmDataManager loads, stores, creates, removes and validates data through.</summary>
    public abstract class TmDataAdapter : DataAdapter
    {
        /// <summary>What the designer asks for when it creates a new data instance through the adapter.</summary>
        public class InstanceDataInfo
        {
            public string AdapterName { get; set; }

            public virtual string Select_Editor { get; set; }

            public string[] EditorsSupported { get; set; }
        }

        public abstract bool NeedsRefresh { get; }

        protected abstract string EditorSelected { get; set; }

        protected abstract object GetData(object requestor, string identifier, Type type);

        protected abstract object GetDataByKey(string adapterDataKey, Type type);

        protected abstract bool SetData(object requestor, string identifier, object data);

        protected abstract void SetDataByKey(string adapterDataKey, object data);

        protected abstract void Refresh();

        protected abstract DataSet GetCatalog();

        protected abstract bool RemoveDataByKey(string adapterDataKey);

        protected abstract bool RemoveData(object requestor, string identifier, Type type);

        protected abstract InstanceDataInfo GetDataInfo();

        protected abstract string CreateData(object requestor, Type type, InstanceDataInfo info);

        protected abstract void EditDataByKey(object requestor, string adapterDataKey, string editor);

        protected abstract string[] GetEditorsSupported(string adapterDataKey);

        protected abstract LibraryManager.ValidationData ValidateDataByKey(object requestor, string adapterDataKey, Type type);

        /// <summary>A new, empty instance of the data type <paramref name="type"/>.</summary>
        protected TmDataComponent CreateDataInstance(object requestor, Type type)
        {
            return (TmDataComponent)Activator.CreateInstance(type);
        }

        /// <summary>The type of an assembly-qualified name, or null.</summary>
        protected Type GetType(string typeName)
        {
            return Type.GetType(typeName, false);
        }
    }
}
