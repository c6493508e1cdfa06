// Stand-in for the test executive's framework (not the maker's code): the base of the data adapters.
using System;
using System.ComponentModel;
using System.Text;

namespace Agilent.TMDeveloper.ComponentModel.Services.Data
{
    /// <summary>Base of the data adapters a data manager holds by name.</summary>
    public abstract class DataAdapter : Component
    {
        /// <summary>Prefix of an identifier or key that names an embedded resource instead of a file.</summary>
        public const string FileResourceIdentifier = "res://";

        private const string UnsafeChars = "\\/:*?\"<>|";

        /// <summary>Raised when the adapter's catalog changes.</summary>
        public event EventHandler CatalogChanged;

        /// <summary>The adapter's site name, else its type name.</summary>
        public string AdapterName
        {
            get { return Site != null ? Site.Name : GetType().Name; }
        }

        protected void OnCatalogChanged()
        {
            EventHandler handler = CatalogChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Makes <paramref name="value"/> usable as a file name and a search pattern prefix: path, wildcard and
        /// control characters become '_'. A leading <see cref="FileResourceIdentifier"/> is kept.
        /// </summary>
        protected static string CleanString(string value)
        {
            if (value == null)
                return string.Empty;

            string prefix = value.StartsWith(FileResourceIdentifier) ? FileResourceIdentifier : string.Empty;
            StringBuilder clean = new StringBuilder(prefix);
            foreach (char c in value.Substring(prefix.Length))
                clean.Append(char.IsControl(c) || UnsafeChars.IndexOf(c) >= 0 ? '_' : c);
            return clean.ToString();
        }
    }
}
