// Stand-in for the test executive's framework (not the maker's code): keeps the resource name adapters and resolves names through their redirection tables.
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using Agilent.TMDeveloper.ComponentModel.Connections;
using Agilent.TMDeveloper.ComponentModel.Services;

namespace Agilent.TMDeveloper.ComponentModel.Services.Data
{
    public class ResourceNameManager : Component, IResourceNameService
    {
        /// <summary>The name of the redirection table.</summary>
        public static string DataTableName = "ResourceNameRedirection";

        public const string ResourceKindColumn = "ResourceKind";
        public const string ResourceNameColumn = "ResourceName";
        public const string RedirectedNameColumn = "RedirectedName";

        private readonly AdapterCollection<ResourceNameAdapter> m_adapters = new AdapterCollection<ResourceNameAdapter>();

        public AdapterCollection<ResourceNameAdapter> Adapters
        {
            get { return m_adapters; }
        }

        /// <summary>Gives a table the redirection columns: the kind (empty for any), the name and the name it stands for.</summary>
        public static void SetTableColumns(DataTable table)
        {
            table.Columns.Add(ResourceKindColumn, typeof(string));
            table.Columns.Add(ResourceNameColumn, typeof(string));
            table.Columns.Add(RedirectedNameColumn, typeof(string));
        }

        /// <summary>Returns the name that the first adapter's table redirects the given name to, else the name itself.</summary>
        public virtual string Resolve(ResourceKind kind, object requestor, string name)
        {
            foreach (ResourceNameAdapter adapter in m_adapters)
            {
                DataSet data = adapter.RedirectionData;
                if (data == null || !data.Tables.Contains(DataTableName)) continue;
                DataTable table = data.Tables[DataTableName];
                if (!table.Columns.Contains(ResourceNameColumn) || !table.Columns.Contains(RedirectedNameColumn)) continue;
                foreach (DataRow row in table.Rows)
                {
                    string rowKind = table.Columns.Contains(ResourceKindColumn) ? row[ResourceKindColumn] as string : null;
                    if (!string.IsNullOrEmpty(rowKind) && !string.Equals(rowKind, kind.ToString(), StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (string.Equals(row[ResourceNameColumn] as string, name, StringComparison.Ordinal))
                        return row[RedirectedNameColumn] as string;
                }
            }
            return name;
        }
    }
}
