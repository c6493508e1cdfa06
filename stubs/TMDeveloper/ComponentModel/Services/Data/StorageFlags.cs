// Stand-in for the test executive's framework (not the maker's code): how a store or invalidation applies.
using System;

namespace Agilent.TMDeveloper.ComponentModel.Services.Data
{
    /// <summary>Preemptive: regardless of time; Generic: regardless of label.</summary>
    [Flags]
    public enum StorageFlags
    {
        None = 0,
        Preemptive = 1,
        Generic = 2
    }
}
