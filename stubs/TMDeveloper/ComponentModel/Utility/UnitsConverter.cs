// Stand-in for the test executive's framework (not the maker's code): splits a units text such as "MHz" into its SI prefix and unit.
using System;
using System.Collections.Generic;

namespace Agilent.TMDeveloper.ComponentModel.Utility
{
    public class UnitsConverter
    {
        private static readonly Dictionary<string, int> s_prefixes = new Dictionary<string, int>
        {
            { "y", -24 }, { "z", -21 }, { "a", -18 }, { "f", -15 }, { "p", -12 }, { "n", -9 }, { "u", -6 },
            { "\u00b5", -6 }, { "m", -3 }, { "c", -2 }, { "d", -1 }, { "da", 1 }, { "h", 2 }, { "k", 3 },
            { "M", 6 }, { "G", 9 }, { "T", 12 }, { "P", 15 }, { "E", 18 }
        };

        private static readonly HashSet<string> s_units = new HashSet<string>
        {
            "Hz", "V", "A", "W", "s", "Ohm", "\u03a9", "dB", "dBm", "dBc", "dBV", "F", "H", "S", "J", "K", "C",
            "deg", "%", "m", "g", "bit", "B", "sps", "Vpp", "Vrms"
        };

        /// <summary>
        /// Splits units into an SI prefix and a unit. A known unit stands alone or after a prefix;
        /// with allowPrefixOnly a bare prefix is accepted, with allowUnknownUnits any other text is
        /// taken as a unit without prefix.
        /// </summary>
        public bool ParseUnits(IServiceProvider serviceProvider, string units, out SiPrefix prefix, out string unit,
            bool allowPrefixOnly = false, bool allowUnknownUnits = false)
        {
            prefix = SiPrefix.Default;
            unit = units == null ? string.Empty : units.Trim();
            if (unit.Length == 0 || s_units.Contains(unit))
                return true;
            foreach (KeyValuePair<string, int> entry in s_prefixes)
            {
                if (!unit.StartsWith(entry.Key, StringComparison.Ordinal))
                    continue;
                string rest = unit.Substring(entry.Key.Length);
                if (s_units.Contains(rest) || (allowPrefixOnly && rest.Length == 0))
                {
                    prefix = new SiPrefix(entry.Value, entry.Key);
                    unit = rest;
                    return true;
                }
            }
            return allowUnknownUnits;
        }
    }
}
