// Stand-in for the test executive's framework (not the maker's code): a manager's adapters, kept in order under their keys.
using System;
using System.Collections;
using System.Collections.Generic;
using Agilent.TMDeveloper.ComponentModel.Exceptions;

namespace Agilent.TMDeveloper.ComponentModel.Services
{
    public class AdapterCollection<T> : IEnumerable<T> where T : class
    {
        private readonly List<KeyValuePair<string, T>> m_adapters = new List<KeyValuePair<string, T>>();

        public void Add(T adapter, string key)
        {
            if (Contains(key))
                throw new ArgumentException("An adapter is already registered as '" + key + "'.", "key");
            m_adapters.Add(new KeyValuePair<string, T>(key, adapter));
        }

        public bool Remove(string key)
        {
            return m_adapters.RemoveAll(entry => entry.Key == key) > 0;
        }

        public bool Contains(string key)
        {
            return m_adapters.Exists(entry => entry.Key == key);
        }

        /// <summary>The adapter under the key, or null.</summary>
        public T this[string key]
        {
            get { return m_adapters.Find(entry => entry.Key == key).Value; }
        }

        /// <summary>
        /// The first answer, in order, that is not null; an adapter's not-found passes on to the next,
        /// and the last not-found is thrown when no adapter answers.
        /// </summary>
        public object FirstFound(Func<T, object> get, DataComponentNotFoundException notFound)
        {
            foreach (KeyValuePair<string, T> entry in m_adapters)
            {
                try
                {
                    object found = get(entry.Value);
                    if (found != null)
                        return found;
                }
                catch (DataComponentNotFoundException e)
                {
                    notFound = e;
                }
            }
            throw notFound;
        }

        public int Count
        {
            get { return m_adapters.Count; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            foreach (KeyValuePair<string, T> entry in m_adapters)
                yield return entry.Value;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
