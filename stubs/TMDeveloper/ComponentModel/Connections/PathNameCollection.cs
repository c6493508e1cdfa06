// Stand-in for the test executive's framework (not the maker's code): the names of the paths of a state or of an exclusion set.
using System.Collections;

namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public class PathNameCollection : IEnumerable
    {
        private readonly ArrayList m_names = new ArrayList();

        public int Count
        {
            get { return m_names.Count; }
        }

        public string[] PathNames
        {
            get { return (string[])m_names.ToArray(typeof(string)); }
        }

        public void Add(string pathName)
        {
            m_names.Add(pathName);
        }

        public bool Contains(string pathName)
        {
            return m_names.Contains(pathName);
        }

        public IEnumerator GetEnumerator()
        {
            return m_names.GetEnumerator();
        }
    }
}
