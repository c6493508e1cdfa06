// Stand-in for the test executive's framework (not the maker's code): what publishing does with a property.
using System;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.TMDeveloper.ComponentModel.Serialization
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PublishActionAttribute : Attribute
    {
        public PublishActionAttribute(PublishActions action)
        {
            Action = action;
        }

        public PublishActions Action { get; private set; }
    }
}
