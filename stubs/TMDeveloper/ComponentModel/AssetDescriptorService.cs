// Stand-in for the test executive's framework (not the maker's code): the station's table of asset descriptors, looked up by name.
using System;
using System.Collections.Generic;
using Agilent.TMDeveloper.ComponentModel.Exceptions;

namespace Agilent.TMDeveloper.ComponentModel
{
    public class AssetDescriptorService : IAssetDescriptorService
    {
        private readonly Dictionary<string, object> m_assets = new Dictionary<string, object>();

        public void Add(string name, object assetDescriptor)
        {
            m_assets[name] = assetDescriptor;
        }

        public object GetAssetDescriptor(object requestor, string nameKey, Type expectedType)
        {
            return GetAssetDescriptor(requestor, nameKey, expectedType, true);
        }

        public object GetAssetDescriptor(object requestor, string nameKey, Type expectedType, bool throwException)
        {
            object asset;
            if (nameKey != null && m_assets.TryGetValue(nameKey, out asset)
                && (expectedType == null || expectedType.IsInstanceOfType(asset)))
                return asset;
            if (throwException)
                throw new AssetResourceAcquisitionException("The asset " + nameKey + " of type " + expectedType
                    + " is not defined in the station.");
            return null;
        }
    }
}
