using System;
using System.Collections;
using System.ComponentModel.Design.Serialization;
using System.Xml;

using Agilent.TMComponents.Connections;
using Agilent.TMDeveloper.ComponentModel.Connections;
using Agilent.TMDeveloper.ComponentModel;

namespace Agilent.TMAdapters.Services.Station
{
	/// <summary>
	/// Serializer for Conneciton Specific connections
	/// </summary>
	public class ConnectionRootSerializer : ConnectionSerializer
	{
        #region ConnectionSerializer Members
        /// <summary>
        /// Overriden function to deserialize the Connection Object
        /// from user defined component.cmp file
        /// </summary>
        /// <param name="manager">IDesignerSerializationManager</param>
        /// <param name="xml">Xml of the connection </param>
        /// <returns>Object</returns>
        public override object Deserialize(System.ComponentModel.Design.Serialization.IDesignerSerializationManager manager, object xml)
		{
			// Expects an XmlDocument. The passes run in a fixed order: ConnectionObject modules
			// first, then Asset, TestConnectionState and ExclusiveConnectionPaths nodes.
			XmlDocument doc = xml as XmlDocument;

			// First Deserialize Modules
			IList cogList = FindNodes(doc.DocumentElement, "ConnectionObject");
			ConnectionModuleSerializer mSerializer = new ConnectionModuleSerializer();
			// Create and add modules to the collection
			foreach (XmlNode cogNode in cogList)
			{
				// A failing module is reported through the manager and the loop moves on, so one
				// bad ConnectionObject node does not stop the others from loading.
				try
				{
					mSerializer.DeserializeModule(manager, cogNode);
				}
				catch(Exception ex)
				{
					manager.ReportError(ex.Message);
				}
			}

            // Next Deserialize Assets
            IList assetList = FindNodes(doc.DocumentElement, "Asset");
            // Asset nodes have no catch here. An exception from one leaves Deserialize and skips
            // the state and exclusive-path passes.
            foreach (XmlNode assetNode in assetList)
			{
				ConnectionAsset asset = DeserializeObject(manager, typeof(ConnectionAsset), assetNode) 
                    as ConnectionAsset;
			}

            // Finally Deserialize Test Connection State Nodes
            IList statesList = FindNodes(doc.DocumentElement, "TestConnectionState");
            foreach (XmlNode statesNode in statesList)
            {
                // As with modules, a failing state node is reported and the remaining nodes are
                // still read.
                try
                {
                    State states = DeserializeObject(manager, typeof(State), statesNode) as State;
                }
                catch (Exception ex)
                {
                    manager.ReportError(ex.Message);
                }
            }

            // Deserialize Exclusive Path Nodes
            IList exclusiveList = FindNodes(doc.DocumentElement, "ExclusiveConnectionPaths");
			foreach (XmlNode exclusiveNode in exclusiveList)
			{
				ExclusivePaths exclusivePaths = DeserializeObject(manager, typeof(ExclusivePaths), 
					exclusiveNode) as ExclusivePaths;
			}

			// Returns true whenever all passes finish, even if errors were reported through the
			// manager.
			return true;
		}

		/// <summary>
		/// Serialization of the connection objects is not supported
		/// </summary>
		/// <param name="manager">IDesignerSerializationManager</param>
		/// <param name="value">value object to serialize</param>
		/// <returns>null currently</returns>
		public override object Serialize(System.ComponentModel.Design.Serialization.IDesignerSerializationManager manager, object value)
		{
			// Serialization is not supported, so callers always get null.
			return null;
		}
		#endregion
	}
}
