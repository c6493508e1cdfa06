// Stand-in for the test executive's framework (not the maker's code): the equipment service; it holds the station's connection provider.
using System;
using System.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Connections;
using Agilent.TMDeveloper.ComponentModel.Utility;

namespace Agilent.TMDeveloper.ComponentModel.Services.Station
{
    public class EquipmentManager
    {
        public IConnectionService ConnectionProvider { get; set; }

        public static PropertyDescriptorCollection GetAllPolicies(IServiceProvider sp)
        {
            return PolicyData.GetAllPolicies(new PolicyData(sp));
        }
    }
}
