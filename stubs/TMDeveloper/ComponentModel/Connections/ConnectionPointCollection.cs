// Stand-in for the test executive's framework (not the maker's code): a set of connection points.
using System.Collections;

namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public class ConnectionPointCollection : IEnumerable
    {
        private readonly ArrayList m_points = new ArrayList();

        public int Count
        {
            get { return m_points.Count; }
        }

        public void Add(ConnectionPoint point)
        {
            if (!m_points.Contains(point))
                m_points.Add(point);
        }

        public void Remove(ConnectionPoint point)
        {
            m_points.Remove(point);
        }

        public void Clear()
        {
            m_points.Clear();
        }

        public bool Contains(ConnectionPoint point)
        {
            return m_points.Contains(point);
        }

        /// <summary>True where another point of the collection shares an end with the given one.</summary>
        public bool ContainsPart(ConnectionPoint point)
        {
            foreach (ConnectionPoint stored in m_points)
            {
                if (!stored.Equals(point) && stored.SharesEndWith(point))
                    return true;
            }
            return false;
        }

        public IEnumerator GetEnumerator()
        {
            return m_points.GetEnumerator();
        }

        /// <summary>The same points, in any order.</summary>
        public override bool Equals(object obj)
        {
            ConnectionPointCollection other = obj as ConnectionPointCollection;
            if (other == null || other.Count != Count)
                return false;
            foreach (ConnectionPoint point in m_points)
            {
                if (!other.Contains(point))
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            int hash = 0;
            foreach (ConnectionPoint point in m_points)
                hash ^= point.GetHashCode();
            return hash;
        }
    }
}
