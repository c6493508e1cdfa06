// Stand-in for the test executive's framework (not the maker's code): the service that hands out the station's asset descriptors by name.
using System;

namespace Agilent.TMDeveloper.ComponentModel
{
    public interface IAssetDescriptorService
    {
        object GetAssetDescriptor(object requestor, string nameKey, Type expectedType);
        object GetAssetDescriptor(object requestor, string nameKey, Type expectedType, bool throwException);
    }
}
