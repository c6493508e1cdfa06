// Stand-in for the test executive's framework (not the maker's code): the framework's executable components, here only for their policies.
using System;
using System.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Utility;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.TMDeveloper.ComponentModel
{
    public class CompositeMeasurement : TmComponent
    {
        public static PropertyDescriptorCollection GetAllPolicies(IServiceProvider sp)
        {
            return PolicyData.GetAllPolicies(new PolicyData(sp));
        }
    }

    public class MeasurementModule : TmComponent
    {
        public static PropertyDescriptorCollection GetAllPolicies(IServiceProvider sp)
        {
            return PolicyData.GetAllPolicies(new PolicyData(sp));
        }
    }

    public class Sequence : TmComponent
    {
        public static PropertyDescriptorCollection GetAllPolicies(IServiceProvider sp)
        {
            return PolicyData.GetAllPolicies(new PolicyData(sp));
        }

        public class TmExecutableSequenceItem : TmComponent
        {
            public static PropertyDescriptorCollection GetAllPolicies(IServiceProvider sp)
            {
                return PolicyData.GetAllPolicies(new PolicyData(sp));
            }
        }

        public class TmExecutableIteratingSequenceItem : TmExecutableSequenceItem
        {
            public static new PropertyDescriptorCollection GetAllPolicies(IServiceProvider sp)
            {
                return PolicyData.GetAllPolicies(new PolicyData(sp));
            }
        }
    }
}
