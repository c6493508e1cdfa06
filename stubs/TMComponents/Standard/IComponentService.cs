// Stand-in for the test executive's framework (not the maker's code): the service that creates components into a container.
using System;
using System.ComponentModel;

namespace Agilent.TMComponents.Standard
{
    public interface IComponentService
    {
        object CreateComponent(object requestor, Type componentType, IContainer container, string name);
    }
}
