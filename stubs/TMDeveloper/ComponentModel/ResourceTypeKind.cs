// Stand-in for the test executive's framework (not the maker's code): a placeholder for a named resource of a type and kind, resolved when it is used.
using System;

namespace Agilent.TMDeveloper.ComponentModel
{
    public class ResourceTypeKind
    {
        public ResourceTypeKind(Type type, ResourceKind kind)
        {
            Type = type;
            Kind = kind;
        }

        public Type Type { get; private set; }
        public ResourceKind Kind { get; private set; }
    }
}
