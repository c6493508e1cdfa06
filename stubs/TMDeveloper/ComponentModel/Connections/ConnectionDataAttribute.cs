// Stand-in for the test executive's framework (not the maker's code): names the connection configuration of a requestor class for a system (location).
using System;

namespace Agilent.TMDeveloper.ComponentModel.Connections
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ConnectionDataAttribute : Attribute
    {
        public ConnectionDataAttribute(string system, string url)
        {
            System = system;
            Url = url;
        }

        public string System { get; private set; }

        /// <summary>file:// path of the configuration, or res://ManifestName of one embedded in the requestor's assembly.</summary>
        public string Url { get; private set; }
    }
}
