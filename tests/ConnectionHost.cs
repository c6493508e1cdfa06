using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using Agilent.TMAdapters.Services.Station;
using Agilent.TMComponents.Standard;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Connections;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.ComponentModel.Utility;

namespace Agilent.TMAdapters.Standard.Tests
{
    /// <summary>Plays the host of the connection provider: its services, and a container that sites the provider and the requestors.</summary>
    internal sealed class ConnectionHost : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so Provider, Assets, Environment and
        /// Created already exist when the constructor hands them to the services.
        /// </summary>
        private readonly ServiceContainer m_services = new ServiceContainer();
        private readonly TmContainer m_container;
        private int m_requestors;

        public ConnectionHost()
        {
            m_services.AddService(typeof(IExpressionService), new ExpressionService());
            m_services.AddService(typeof(IAssetDescriptorService), Assets);
            m_services.AddService(typeof(ITestEnvironmentService), Environment);
            m_services.AddService(typeof(IComponentService), new ComponentService(Created));
            AssetDescriptor unitUnderTest = new AssetDescriptor();
            unitUnderTest.ManufacturerInformation = new ManufacturerInformation("Agilent", "N9020A", "US100");
            // Module filters in the tests match against this unit, for example "Model=N9020A".
            Environment.UnitUnderTest = unitUnderTest;
            // The container is built on the filled service container, so the provider added next
            // is sited with these services.
            m_container = new TmContainer(m_services);
            m_container.Add(Provider, "ConnectionProvider");
        }

        public readonly BaseConnectionProvider Provider = new BaseConnectionProvider();
        public readonly AssetDescriptorService Assets = new AssetDescriptorService();
        public readonly TestEnvironmentService Environment = new TestEnvironmentService();

        /// <summary>The components the host created for the provider (the state classes).</summary>
        public readonly List<object> Created = new List<object>();

        public IConnectionService Service
        {
            get { return Provider; }
        }

        /// <summary>A new requestor of the given type, sited in the host and with a locator of its own.</summary>
        public T Requestor<T>() where T : TmComponent, new()
        {
            T requestor = new T();
            // The counter keeps names and locators unique per host: the first requestor is "Test1"
            // with locator "TM:/Test1", the second "Test2".
            m_requestors++;
            m_container.Add(requestor, "Test" + m_requestors);
            requestor.Locator = "TM:/Test" + m_requestors;
            return requestor;
        }

        /// <summary>Makes the host's services the default ones, for requestors that have no site.</summary>
        public void MakeDefault()
        {
            TmDefaultServiceProvider.Default = m_services;
        }

        public void Dispose()
        {
            // Cleared first, so a later test does not resolve services through this disposed host.
            TmDefaultServiceProvider.Default = null;
            m_container.Dispose();
        }

        private sealed class ComponentService : IComponentService
        {
            private readonly List<object> m_created;

            public ComponentService(List<object> created)
            {
                m_created = created;
            }

            public object CreateComponent(object requestor, Type componentType, IContainer container, string name)
            {
                // componentType needs a public parameterless constructor.
                object component = Activator.CreateInstance(componentType);
                if (component is IComponent)
                    container.Add((IComponent)component, name);
                // Every created object is recorded, even one that is not an IComponent and so is
                // not sited. Tests rely on this list holding exactly the state classes.
                m_created.Add(component);
                return component;
            }
        }
    }

    /// <summary>A state class named by the test configurations: records the states it was run for.</summary>
    public class RecordingState : Component, IConnectionState
    {
        public readonly List<string> Reached = new List<string>();

        public void StateReached(object sender, State state)
        {
            // One entry per state reached, in order.
            Reached.Add(state.AcquisitionName);
        }
    }
}
