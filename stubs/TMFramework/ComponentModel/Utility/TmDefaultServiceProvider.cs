// Stand-in for the test executive's framework (not the maker's code): finds a service for a requestor, from the requestor, its site, else the host's default services.
using System;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace Agilent.TMFramework.ComponentModel.Utility
{
    public static class TmDefaultServiceProvider
    {
        private static IServiceProvider s_default = new ServiceContainer();

        /// <summary>The host's services, asked when the requestor has none; the host sets it.</summary>
        public static IServiceProvider Default
        {
            get { return s_default; }
            set { s_default = value ?? new ServiceContainer(); }
        }

        public static T GetService<T>(object requestor)
        {
            return (T)GetService(requestor, typeof(T));
        }

        public static object GetService(Type serviceType)
        {
            return s_default.GetService(serviceType);
        }

        public static object GetService(object requestor, Type serviceType)
        {
            object result = null;
            IServiceProvider provider = requestor as IServiceProvider;
            if (provider != null)
                result = provider.GetService(serviceType);
            IComponent component = requestor as IComponent;
            if (result == null && component != null && component.Site != null)
                result = component.Site.GetService(serviceType);
            return result ?? GetService(serviceType);
        }
    }
}
