// Stand-in for the test executive's framework (not the maker's code): the base of the adapters that load and save the resource name redirection table.
using System;
using System.ComponentModel;
using System.Data;

namespace Agilent.TMDeveloper.ComponentModel.Services.Data
{
    public abstract class ResourceNameAdapter : Component
    {
        private DataSet m_data;
        /// <summary>The adapter's site name, else its type name.</summary>
        public string AdapterName
        {
            get { return Site != null ? Site.Name : GetType().Name; }
        }

        /// <summary>The redirection data: loaded on first use and after a change, saved when set.</summary>
        [Browsable(false)]
        public DataSet RedirectionData
        {
            get
            {
                DataSet data = m_data;
                if (data == null)
                    m_data = data = Refresh();
                return data;
            }
            set
            {
                Save(value);
                m_data = value;
            }
        }

        /// <summary>Raised when the redirection data must be reloaded.</summary>
        public event EventHandler RedirectionChanged;

        /// <summary>Drops the loaded data so that the next use reloads it.</summary>
        protected void OnRedirectionChanged()
        {
            m_data = null;
            EventHandler handler = RedirectionChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>Reads the redirection data from the store.</summary>
        protected internal abstract DataSet Refresh();

        /// <summary>Writes the redirection data to the store.</summary>
        protected internal abstract void Save(DataSet data);
    }
}
