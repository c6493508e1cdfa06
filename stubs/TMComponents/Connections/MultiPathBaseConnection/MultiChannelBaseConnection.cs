// Stand-in for the test executive's framework (not the maker's code): a module whose paths are numbered channels.
using System;
using Agilent.TMDeveloper.ComponentModel.Connections;

namespace Agilent.TMComponents.Connections.MultiPathBaseConnection
{
    public class MultiChannelBaseConnection : ConnectionModule
    {
        private readonly ChannelCollection m_paths;

        public MultiChannelBaseConnection()
        {
            m_paths = new ChannelCollection(this);
        }

        public ChannelCollection Paths
        {
            get { return m_paths; }
        }

        public class ChannelCollection
        {
            private readonly MultiChannelBaseConnection m_module;

            internal ChannelCollection(MultiChannelBaseConnection module)
            {
                m_module = module;
            }

            /// <summary>The channel of the path: its place among the module's paths.</summary>
            public int GetChannel(Path path)
            {
                return Array.IndexOf(m_module.GetPaths(), path);
            }
        }
    }
}
