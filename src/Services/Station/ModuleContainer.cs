using System;
using System.Collections;

using Agilent.TMDeveloper.ComponentModel.Connections;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.TMAdapters.Services.Station
{
	/// <summary>
	/// Collection of ConnectionModules modeled as a TMContainer
	/// </summary>
	public class ModuleContainer : TmContainer
	{
        /// <summary>
        /// FR3084352: Checking out a non-existing module for loopback shows two user prompts for search
        /// Constructor
        /// </summary>
        /// <param name="provider">IServiceProvider</param>
		public ModuleContainer(IServiceProvider provider)
			: base(provider)
		{
		}

		#region public methods
		public ConnectionModule this[int index]
		{
			get
			{
				return (this.Components[index] as ConnectionModule);
			}
		}

		public int Count
		{
			get
			{
				return this.Components.Count;
			}
		}
		
		public ConnectionModule this[string refname]
		{
			get
			{
				return this.Components[refname] as ConnectionModule;
			}
		}

		public bool Contains(string refname)
		{
			// This looks up by registered name only, so a module known only by AcquisitionName
			// reports false.
			return !(this.Components[refname] == null);
		}

		/// <summary>
		/// FR3084352: Checking out a non-existing module for loopback shows two user prompts for search
		/// External class must use the GetModule(string name, IFilterProvider filterProvider) function
		/// And do not directly invoke this function
		/// </summary>
		/// <param name="name">module acquisition name</param>
		/// <returns>Module ArrayList</returns>
		public IList GetModule(string name)
		{
			ArrayList module = new ArrayList();
			// This collects all matches, not just the first. A component that is not a
			// ConnectionModule throws on the cast.
			foreach (ConnectionModule mod in this.Components)
			{
				if (mod.AcquisitionName == name || mod.Site.Name == name)
				{
					module.Add(mod);
				}
			}
			return module;
		}

        /// <summary>
        /// FR3084352: New function for getting a connction module by name and FilterProvider
        /// </summary>
        /// <param name="name">module acquisition name</param>
        /// <param name="filterProvider">FilterProvider</param>
        /// <returns>Module ArrayList</returns>
        public ConnectionModule GetModule(string name, IFilterProvider filterProvider)
        {
            // The filter gets every module matching the name, possibly none, and picks at most
            // one. A non-null result that is not a ConnectionModule comes back as null.
            object filterComponent = filterProvider.ApplyFilter(GetModule(name));
            if (filterComponent != null)
            {
                return filterComponent as ConnectionModule;
            }
            else
            {
                return null;
            }
        }
		#endregion

	}
}
