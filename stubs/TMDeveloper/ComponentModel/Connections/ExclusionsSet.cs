// Stand-in for the test executive's framework (not the maker's code): all exclusive path sets of a configuration, given and deduced.
using System.Collections.Generic;

namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public class ExclusionsSet
    {
        private readonly List<ExclusivePaths> m_sets = new List<ExclusivePaths>();
        private readonly Dictionary<string, List<string>> m_deduced = new Dictionary<string, List<string>>();

        public void Add(ExclusivePaths exclusivePaths)
        {
            m_sets.Add(exclusivePaths);
        }

        /// <summary>Deduces the exclusions no set names: two paths whose connection points use the same end differently exclude each other.</summary>
        public void DeduceExcludedPaths(Path[] paths)
        {
            m_deduced.Clear();
            foreach (Path path in paths)
            {
                ConnectionPointCollection points = path.ConnectionPoints;
                foreach (Path other in paths)
                {
                    if (ReferenceEquals(other, path) || other.Name == path.Name)
                        continue;
                    foreach (ConnectionPoint point in other.ConnectionPoints)
                    {
                        if (!points.Contains(point) && points.ContainsPart(point))
                        {
                            AddDeduced(path.Name, other.Name);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>The paths the given path excludes (never null).</summary>
        public string[] GetAllExcludedPaths(string pathName)
        {
            List<string> result = new List<string>();
            foreach (ExclusivePaths set in m_sets)
            {
                if (!set.Paths.Contains(pathName))
                    continue;
                foreach (string name in set.Paths)
                {
                    if (name != pathName && !result.Contains(name))
                        result.Add(name);
                }
            }
            List<string> deduced;
            if (m_deduced.TryGetValue(pathName, out deduced))
            {
                foreach (string name in deduced)
                {
                    if (!result.Contains(name))
                        result.Add(name);
                }
            }
            return result.ToArray();
        }

        private void AddDeduced(string pathName, string excludedName)
        {
            List<string> names;
            if (!m_deduced.TryGetValue(pathName, out names))
                m_deduced[pathName] = names = new List<string>();
            if (!names.Contains(excludedName))
                names.Add(excludedName);
        }
    }
}
