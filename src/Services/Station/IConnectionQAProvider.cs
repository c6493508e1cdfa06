using Agilent.TMDeveloper.ComponentModel.Connections;

using System.Collections;

namespace Agilent.TMAdapters.Services.Station
{
	/// <summary>
	/// Interface for QA runtime connection broker.
	/// </summary>
	public interface IConnectionQAProvider
	{
		#region Properties
		/// <summary>
		/// Runtime connection directory
		/// </summary>
		string DataDirectory {get;}
		/// <summary>
		/// Runtime connection file
		/// </summary>
		string ConfigurationFile { get; }
		#endregion

		#region Methods
		/// <summary>
		/// Every query takes a requestor object, and the collection overloads return an untyped
		/// ICollection, so callers cast each element.
		/// </summary>
		ICollection GetStates(object requestor);
		ICollection GetModules(object requestor);
		ICollection GetAssets(object requestor);
		ICollection GetStates(object requestor, string stateName);
		ICollection GetModules(object requestor, string moduleName);
		/// <summary>
		/// Unlike the name-taking collection overloads, this returns a single typed
		/// ConnectionAsset.
		/// </summary>
		ConnectionAsset GetAsset(object requestor, string assetName);
		ExclusionsSet GetExclusions(object requestor);
		Path[] GetAllPaths(object requestor);
		
		IFilterProvider GetFilterProvider(object requestor);
		#endregion
	}
}
