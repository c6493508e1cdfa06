// Stand-in for the test executive's framework (not the maker's code): a connection path of a module: its element variants, prompts and status.
using System.Collections.Generic;

namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public class Path
    {
        private readonly List<PathElementCollection> m_pathElements = new List<PathElementCollection>();
        private Prompt m_prompt = new Prompt();
        private DisconnectPrompt m_disconnectPrompt = new DisconnectPrompt();

        public Path()
        {
            PromptFragmentText = string.Empty;
        }

        public string Name { get; set; }
        public ConnectionModule Module { get; set; }
        public ConnectionStatus Status { get; set; }

        /// <summary>Text added to the prompt of a state that has this path.</summary>
        public string PromptFragmentText { get; set; }

        public Prompt Prompt
        {
            get { return m_prompt; }
            set { m_prompt = value ?? new Prompt(); }
        }

        public DisconnectPrompt DisconnectPrompt
        {
            get { return m_disconnectPrompt; }
            set { m_disconnectPrompt = value ?? new DisconnectPrompt(); }
        }

        /// <summary>The variants of the path's elements; the first whose filter holds is used.</summary>
        public List<PathElementCollection> PathElements
        {
            get { return m_pathElements; }
        }

        /// <summary>The variant whose filter holds for the module's filter provider (the first one where the module has none).</summary>
        public PathElementCollection GetActivePathElements()
        {
            IFilterProvider provider = Module == null || Module.Site == null ? null
                : (IFilterProvider)Module.Site.GetService(typeof(IFilterProvider));
            PathElementCollection active = null;
            if (provider != null)
                active = provider.ApplyFilter(m_pathElements) as PathElementCollection;
            else if (m_pathElements.Count > 0)
                active = m_pathElements[0];
            return active ?? new PathElementCollection();
        }

        /// <summary>The ends of the active elements, each once.</summary>
        public PathEnd[] Ends
        {
            get
            {
                List<PathEnd> ends = new List<PathEnd>();
                foreach (PathElement element in GetActivePathElements())
                {
                    foreach (PathEnd end in element.Ends)
                    {
                        if (!ends.Contains(end))
                            ends.Add(end);
                    }
                }
                return ends.ToArray();
            }
        }

        /// <summary>The points the active elements connect: each element joins its first end to each other end.</summary>
        public ConnectionPointCollection ConnectionPoints
        {
            get
            {
                ConnectionPointCollection points = new ConnectionPointCollection();
                foreach (PathElement element in GetActivePathElements())
                {
                    for (int i = 1; i < element.Ends.Count; i++)
                        points.Add(new ConnectionPoint(element.Ends[0], element.Ends[i], element.IsManual));
                }
                return points;
            }
        }

        /// <summary>Some active element is connected by hand.</summary>
        public bool HasManual
        {
            get
            {
                foreach (PathElement element in GetActivePathElements())
                {
                    if (element.IsManual)
                        return true;
                }
                return false;
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
