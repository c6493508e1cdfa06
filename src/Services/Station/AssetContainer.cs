using System;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Connections;
using Agilent.TMDeveloper.ComponentModel;

namespace Agilent.TMAdapters.Services.Station
{
	/// <summary>
	/// TmContainer of ConnectionAssets
	/// </summary>
	public class AssetContainer : TmContainer
	{
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="provider">IServiceProvider</param>
		public AssetContainer(IServiceProvider provider)
			: base(provider)
		{
		}

		#region public properties
        /// <summary>
        /// Get the number of connection asset
        /// </summary>
		public int Count
		{
			get { return this.Components.Count; }
        }

        /// <summary>
        /// Get connection asset by index
        /// </summary>
        /// <param name="index">index of the connection asset</param>
        /// <returns>ConnectionAsset</returns>
        public ConnectionAsset this[int index]
        {
            get
            {
                // A component that is not a ConnectionAsset yields null here rather than an
                // exception.
                return this.Components[index] as ConnectionAsset;
            }
        }

        /// <summary>
        /// Get connection asset by asset name
        /// </summary>
        /// <param name="name">name of the connection asset</param>
        /// <returns>ConnectionAsset</returns>
        public ConnectionAsset this[string name]
		{
			get
			{
				// This goes through the Components name lookup only. An asset reachable only by
				// AcquisitionName is found by GetAsset but not here.
				return this.Components[name] as ConnectionAsset;
			}
		}
		#endregion
		#region Public methods
        /// <summary>
        /// Check whether this container contain connection asset of a given name
        /// </summary>
        /// <param name="refname">reference name</param>
        /// <returns>True if contains, false otherwise</returns>
		public bool Contains(string refname)
		{
			// This is true for any component registered under refname, even one that is not a
			// ConnectionAsset. Matching by AcquisitionName is not considered.
			if (this.Components[refname] == null)
			{
				return false;
			}
			else
			{
				return true;
			}
		}

        /// <summary>
        /// Get the connection asset by a given name
        /// </summary>
        /// <param name="assetName">connection asset name</param>
        /// <returns>null if not found, otherwise the connection asset</returns>
		public ConnectionAsset  GetAsset (string assetName)
		{
            // This stays null when the container is empty or nothing matches.
            ConnectionAsset ret = null;

            // The first component in container order whose AcquisitionName or site name equals
            // assetName wins. Site.Name is read only when AcquisitionName does not match. Every
            // component is cast to ConnectionAsset, so a component of another type throws here
            // instead of being skipped.
            foreach (ConnectionAsset asset in Components)
			{
				if (asset.AcquisitionName == assetName || asset.Site.Name == assetName)
				{
					ret = asset;
					break;
				}
			}
			return ret;
		}

        /// <summary>
        /// Get the asset type by a given connection asset name
        /// </summary>
        /// <param name="assetName">name of the connection asset</param>
        /// <returns>null if not found, otherwise the asset type</returns>
        public Type GetAssetType(string assetName)
		{
			ConnectionAsset asset = GetAsset(assetName);
			return asset == null ? null : asset.AssetType;
		}

        /// <summary>
        /// Get the asset descriptor by a given name
        /// </summary>
        /// <param name="assetName">connection asset name</param>
        /// <returns>null if not found, otherwise the asset descriptor</returns>
        public AssetDescriptor GetAssetDescriptor(string assetName)
		{
			ConnectionAsset asset = GetAsset(assetName);
			return asset == null ? null : asset.Asset;
		}
		#endregion
	}
}
