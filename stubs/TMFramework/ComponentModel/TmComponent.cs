// Stand-in for the test executive's framework (not the maker's code): the base of the framework's components.
using System.ComponentModel;

namespace Agilent.TMFramework.ComponentModel
{
    /// <summary>Base of the test executive's components.</summary>
    public class TmComponent : Component, ITmComponent
    {
        private string m_locator;

        public virtual string Locator
        {
            get { return m_locator; }
            set { m_locator = value; }
        }

        /// <summary>The name reports use: the site name, else the locator, else the type name.</summary>
        public virtual string ReportingName
        {
            get
            {
                if (Site != null && !string.IsNullOrEmpty(Site.Name))
                    return Site.Name;
                return string.IsNullOrEmpty(m_locator) ? GetType().Name : m_locator;
            }
        }

        public virtual void Clear()
        {
        }
    }
}
