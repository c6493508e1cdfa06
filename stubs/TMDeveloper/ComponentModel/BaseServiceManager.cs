// Stand-in for the test executive's framework (not the maker's code): the service manager the host creates; it makes each manager once, on demand.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Services.Data;
using Agilent.TMDeveloper.ComponentModel.Services.Runtime;
using Agilent.TMDeveloper.ComponentModel.Services.Station;

namespace Agilent.TMDeveloper.ComponentModel
{
    public class BaseServiceManager : IServiceProvider
    {
        private static readonly Type[] s_serviceTypes =
        {
            typeof(EquipmentManager), typeof(CalibrationDataManager), typeof(TmDataManager),
            typeof(ResultsManager), typeof(ResourceNameManager), typeof(TestStatusManager)
        };

        private readonly Dictionary<Type, object> m_services = new Dictionary<Type, object>();
        private readonly IContainer m_container;
        private readonly IServiceProvider m_parentProvider;

        public BaseServiceManager()
        {
        }

        /// <summary>Created services that are components are added to the container.</summary>
        public BaseServiceManager(IContainer container)
        {
            m_container = container;
        }

        /// <summary>Services this manager does not make are asked of the parent.</summary>
        public BaseServiceManager(IServiceProvider parentProvider)
        {
            m_parentProvider = parentProvider;
        }

        public EquipmentManager EquipmentManager
        {
            get { return (EquipmentManager)GetService(typeof(EquipmentManager)); }
        }

        public CalibrationDataManager CalibrationDataManager
        {
            get { return (CalibrationDataManager)GetService(typeof(CalibrationDataManager)); }
        }

        public TmDataManager TmDataManager
        {
            get { return (TmDataManager)GetService(typeof(TmDataManager)); }
        }

        public ResultsManager ResultsManager
        {
            get { return (ResultsManager)GetService(typeof(ResultsManager)); }
        }

        public ResourceNameManager ResourceNameManager
        {
            get { return (ResourceNameManager)GetService(typeof(ResourceNameManager)); }
        }

        /// <summary>The service of that type: made once by CreateService, then PreConfigureService and PostConfigureService.</summary>
        public object GetService(Type serviceType)
        {
            object service;
            lock (m_services)
            {
                if (m_services.TryGetValue(serviceType, out service))
                    return service;
                service = CreateService(serviceType);
                if (service != null)
                {
                    m_services.Add(serviceType, service);
                    if (m_container != null && service is IComponent)
                        m_container.Add((IComponent)service);
                    PreConfigureService(service);
                    PostConfigureService(service);
                    return service;
                }
            }
            return m_parentProvider == null ? null : m_parentProvider.GetService(serviceType);
        }

        protected virtual object CreateService(Type type)
        {
            return Array.IndexOf(s_serviceTypes, type) >= 0 ? Activator.CreateInstance(type) : null;
        }

        protected virtual void PreConfigureService(object service)
        {
        }

        protected virtual void PostConfigureService(object service)
        {
        }
    }
}
