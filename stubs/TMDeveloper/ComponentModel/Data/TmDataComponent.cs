// Stand-in for the test executive's framework (not the maker's code): a data component with fixed values and rows.
using System;
using System.Collections;
using System.ComponentModel;

namespace Agilent.TMDeveloper.ComponentModel.Data
{
    /// <summary>
    /// Base of all data components. Its fixed values are the public properties a data class declares,
    /// its columns the public properties of the class's nested <c>Row</c> class, both read through reflection.
    /// </summary>
    public class TmDataComponent : IEnumerable
    {
        /// <summary>Name of the nested class that describes a row.</summary>
        public const string NestedRowClassName = "Row";

        private readonly ArrayList rows = new ArrayList();

        /// <summary>Base of the nested row class of every data component.</summary>
        public class Row
        {
        }

        /// <summary>A set of properties read from a class: the fixed values or the columns.</summary>
        public class PropertySet
        {
            private readonly Type type;

            internal PropertySet(Type type)
            {
                this.type = type;
            }

            public PropertyDescriptorCollection GetProperties()
            {
                ArrayList own = new ArrayList();
                foreach (PropertyDescriptor pd in TypeDescriptor.GetProperties(type))
                {
                    if (pd.ComponentType.Assembly != typeof(TmDataComponent).Assembly)
                        own.Add(pd);
                }

                return new PropertyDescriptorCollection((PropertyDescriptor[])own.ToArray(typeof(PropertyDescriptor)));
            }

            public string[] Names
            {
                get
                {
                    PropertyDescriptorCollection properties = GetProperties();
                    string[] names = new string[properties.Count];
                    for (int i = 0; i < names.Length; i++)
                        names[i] = properties[i].Name;
                    return names;
                }
            }

            public int Count
            {
                get { return GetProperties().Count; }
            }
        }

        [Standard(true)]
        public string Description { get; set; }

        [Standard(true)]
        public string Version { get; set; }

        /// <summary>Assembly-qualified name of the data class.</summary>
        public string StructureTypename
        {
            get { return GetType().AssemblyQualifiedName; }
        }

        public PropertySet FixedValues
        {
            get { return new PropertySet(GetType()); }
        }

        public PropertySet Columns
        {
            get { return new PropertySet(GetRowType()); }
        }

        public IEnumerable AllRows
        {
            get { return rows; }
        }

        public int RowCount
        {
            get { return rows.Count; }
        }

        /// <summary>Adds a new instance of the class's nested Row class.</summary>
        public Row AddRow()
        {
            Row row = (Row)Activator.CreateInstance(GetRowType());
            rows.Add(row);
            return row;
        }

        public PropertyDescriptorCollection GetStandardProperties()
        {
            ArrayList standard = new ArrayList();
            foreach (PropertyDescriptor pd in TypeDescriptor.GetProperties(this))
            {
                if (pd.Attributes.Matches(StandardAttribute.Yes))
                    standard.Add(pd);
            }

            return new PropertyDescriptorCollection((PropertyDescriptor[])standard.ToArray(typeof(PropertyDescriptor)));
        }

        public IEnumerator GetEnumerator()
        {
            return rows.GetEnumerator();
        }

        private Type GetRowType()
        {
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                Type rowType = t.GetNestedType(NestedRowClassName);
                if (rowType != null && typeof(Row).IsAssignableFrom(rowType))
                    return rowType;
            }

            return typeof(Row);
        }
    }
}
