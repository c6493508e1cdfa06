// Stand-in for the test executive's framework (not the maker's code): the key under which a policy property is configured.
using System;

namespace Agilent.TMDeveloper.ComponentModel.Utility
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PolicyKeyAttribute : Attribute
    {
        public PolicyKeyAttribute(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }
    }
}
