// Stand-in for the test executive's framework (not the maker's code): a component's policies, each read from its key in the station's policy table, else its default.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace Agilent.TMDeveloper.ComponentModel.Utility
{
    public class PolicyData
    {
        private static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();
        private readonly object m_owner;

        public PolicyData(object owner)
        {
            m_owner = owner;
        }

        /// <summary>The station's policy table: policy key to value; the host fills it.</summary>
        public static IDictionary<string, object> Values
        {
            get { return s_values; }
        }

        public object Owner
        {
            get { return m_owner; }
        }

        /// <summary>The value of a policy property: the table's value for its key, else its DefaultValue.</summary>
        protected object GetPolicy(string propertyName)
        {
            PropertyDescriptor property = TypeDescriptor.GetProperties(this)[propertyName];
            if (property == null)
                throw new ArgumentException("No policy property " + propertyName, "propertyName");
            PolicyKeyAttribute key = (PolicyKeyAttribute)property.Attributes[typeof(PolicyKeyAttribute)];
            object value;
            lock (s_values)
            {
                if (key != null && s_values.TryGetValue(key.Key, out value))
                    return Convert.ChangeType(value, property.PropertyType);
            }
            DefaultValueAttribute defaultValue = (DefaultValueAttribute)property.Attributes[typeof(DefaultValueAttribute)];
            return defaultValue == null ? null : defaultValue.Value;
        }

        /// <summary>The policy properties (those with a PolicyKey) of the given policies.</summary>
        public static PropertyDescriptorCollection GetAllPolicies(PolicyData policies)
        {
            ArrayList result = new ArrayList();
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(policies))
            {
                if (property.Attributes[typeof(PolicyKeyAttribute)] != null)
                    result.Add(property);
            }
            return new PropertyDescriptorCollection((PropertyDescriptor[])result.ToArray(typeof(PropertyDescriptor)));
        }
    }
}
