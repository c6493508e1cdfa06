// Stand-in for the test executive's framework (not the maker's code): one filtered variant of a path's elements.
using System.Collections;
using System.Collections.Generic;

namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public class PathElementCollection : CollectionBase, IFilterableConnectionElement
    {
        private readonly FilterExpressionCache m_expression = new FilterExpressionCache();

        public string Filter { get; set; }

        public PathElement this[int index]
        {
            get { return (PathElement)List[index]; }
        }

        public void Add(PathElement element)
        {
            List.Add(element);
        }

        /// <summary>The ends of the elements that are not connected to anything.</summary>
        public PathEnd[] CheckForUnConnectedEnds()
        {
            List<PathEnd> ends = new List<PathEnd>();
            foreach (PathElement element in List)
            {
                foreach (PathEnd end in element.Ends)
                {
                    if (end.IsUnconnected)
                        ends.Add(end);
                }
            }
            return ends.ToArray();
        }

        /// <summary>The assets of the elements and of their ends, each once.</summary>
        public string[] GetAllAssets()
        {
            List<string> assets = new List<string>();
            foreach (PathElement element in List)
            {
                if (!string.IsNullOrEmpty(element.AssetName) && !assets.Contains(element.AssetName))
                    assets.Add(element.AssetName);
                foreach (PathEnd end in element.Ends)
                {
                    if (!string.IsNullOrEmpty(end.AssetName) && !assets.Contains(end.AssetName))
                        assets.Add(end.AssetName);
                }
            }
            return assets.ToArray();
        }

        public IExpressionEvaluator GetFilterExpression(IFilterProvider filterProvider)
        {
            return m_expression.Get(filterProvider, Filter);
        }
    }
}
