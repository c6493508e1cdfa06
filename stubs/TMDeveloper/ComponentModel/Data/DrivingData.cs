// Stand-in for the test executive's framework (not the maker's code): driving data.
using System;
using System.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Utility;

namespace Agilent.TMDeveloper.ComponentModel.Data
{
    /// <summary>Data that drives a test: fixed values and a table of rows.</summary>
    public class DrivingData : TmDataComponent
    {
        public static PropertyDescriptorCollection GetAllPolicies(IServiceProvider sp)
        {
            return PolicyData.GetAllPolicies(new PolicyData(sp));
        }
    }
}
