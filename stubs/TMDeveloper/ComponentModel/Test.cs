// Stand-in for the test executive's framework (not the maker's code): a test of the test hierarchy, as a requestor of services.
using System;
using System.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Utility;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.TMDeveloper.ComponentModel
{
    public class Test : TmComponent
    {
        public static PropertyDescriptorCollection GetAllPolicies(IServiceProvider sp)
        {
            return PolicyData.GetAllPolicies(new PolicyData(sp));
        }
    }
}
