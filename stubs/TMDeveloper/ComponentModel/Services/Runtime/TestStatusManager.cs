// Stand-in for the test executive's framework (not the maker's code): the test status service (here only for its policies).
using System;
using System.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Utility;

namespace Agilent.TMDeveloper.ComponentModel.Services.Runtime
{
    public class TestStatusManager
    {
        public static PropertyDescriptorCollection GetAllPolicies(IServiceProvider sp)
        {
            return PolicyData.GetAllPolicies(new PolicyData(sp));
        }
    }
}
