/*
 * Tags a property with the registry value name, fallback value and stored kind that
 * RegistryKey.Read and Write use for it; at most one tag is allowed per property.
 */
using System;
using Microsoft.Win32;

namespace Configuration
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class RegValueAttribute : Attribute
    {
        public RegValueAttribute(string valueName, object defaultValue, RegistryValueKind valueKind)
        {
            ValueName = valueName;
            DefaultValue = defaultValue;
            ValueKind = valueKind;
        }

        public string ValueName { get; private set; }
        public object DefaultValue { get; private set; }
        public RegistryValueKind ValueKind { get; private set; }
    }
}
