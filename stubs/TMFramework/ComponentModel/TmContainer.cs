// Stand-in for the test executive's framework (not the maker's code): a container of named components whose sites ask its service provider.
using System;
using System.ComponentModel;

namespace Agilent.TMFramework.ComponentModel
{
    public class TmContainer : Container
    {
        private readonly IServiceProvider m_provider;

        public TmContainer(IServiceProvider provider)
        {
            m_provider = provider;
        }

        protected override object GetService(Type service)
        {
            object result = base.GetService(service);
            if (result == null && m_provider != null)
                result = m_provider.GetService(service);
            return result;
        }
    }
}
