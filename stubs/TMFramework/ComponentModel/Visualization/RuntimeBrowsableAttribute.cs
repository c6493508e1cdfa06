// Stand-in for the test executive's framework (not the maker's code): whether a property shows in the runtime property views.
using System;

namespace Agilent.TMFramework.ComponentModel.Visualization
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class)]
    public sealed class RuntimeBrowsableAttribute : Attribute
    {
        public RuntimeBrowsableAttribute(bool browsable)
        {
            Browsable = browsable;
        }

        public bool Browsable { get; private set; }
    }
}
