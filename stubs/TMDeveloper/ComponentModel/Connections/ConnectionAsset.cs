// Stand-in for the test executive's framework (not the maker's code): an asset named in a connection configuration, standing for a station asset.
using System;
using System.ComponentModel;

namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    public class ConnectionAsset : Component
    {
        public ConnectionAsset()
        {
            AcquisitionName = string.Empty;
            Type = string.Empty;
        }

        /// <summary>The station's name of the asset.</summary>
        public string AcquisitionName { get; set; }

        /// <summary>Assembly-qualified name of the asset's descriptor type; "" for AssetDescriptor.</summary>
        public string Type { get; set; }

        /// <summary>The asset stands for whatever the paths connect to it.</summary>
        public bool IsLogicalAsset { get; set; }

        /// <summary>The descriptor type, or null where none is named or it can't be resolved.</summary>
        public Type AssetType
        {
            get { return string.IsNullOrEmpty(Type) ? null : System.Type.GetType(Type, false); }
        }

        /// <summary>The station's descriptor of the asset, from the asset descriptor service of the asset's site.</summary>
        public AssetDescriptor Asset
        {
            get
            {
                IAssetDescriptorService service = Site == null ? null
                    : (IAssetDescriptorService)Site.GetService(typeof(IAssetDescriptorService));
                if (service == null)
                    return null;
                return service.GetAssetDescriptor(this, AcquisitionName, AssetType ?? typeof(AssetDescriptor), true) as AssetDescriptor;
            }
        }
    }
}
