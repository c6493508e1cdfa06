// Stand-in for the test executive's framework (not the maker's code): the keyed adapters of a ResourceNameManager.
using System;
using System.Collections;

namespace Agilent.TMDeveloper.ComponentModel.Services.Data
{
    /// <summary>The adapters of a ResourceNameManager, by key, in the order added.</summary>
    public class ResourceNameAdapterCollection : IEnumerable
    {
        private readonly ArrayList m_list = new ArrayList();
        private readonly Hashtable m_byKey = new Hashtable();

        public void Add(ResourceNameAdapter adapter, string key)
        {
            if (m_byKey.ContainsKey(key))
                throw new ArgumentException("An adapter is already registered as '" + key + "'.");
            adapter.m_adapterName = key;
            m_byKey.Add(key, adapter);
            m_list.Add(adapter);
        }

        public ResourceNameAdapter this[string key]
        {
            get { return m_byKey[key] as ResourceNameAdapter; }
        }

        public int Count
        {
            get { return m_list.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_list.GetEnumerator();
        }
    }
}
