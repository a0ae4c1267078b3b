/*
 * Loads and saves the tagged public properties of a subclass by reflection, against the full key
 * path held in KeyName.
 */
using System;
using Microsoft.Win32;

namespace Configuration
{
    public class RegistryKey
    {
        public string KeyName { get; private set; }

        public RegistryKey(string keyName)
        {
            KeyName = keyName;
        }

        public void Read()
        {
            foreach (var pt in this.GetType().GetProperties())
            {
                var attrs = pt.GetCustomAttributes(typeof(RegValueAttribute), true);
                if (attrs.Length > 0)
                {
                    var attr = attrs[0] as RegValueAttribute;
                    // GetValue returns the tag's default when the value is absent, but null when
                    // the key itself does not exist, hence the next check.
                    var val = Registry.GetValue(KeyName, attr.ValueName, attr.DefaultValue);
                    if (val == null) { val = attr.DefaultValue; }
                    // Converts only when the types differ, such as a DWord int read into a long
                    // property.
                    if (val != null && !pt.PropertyType.IsInstanceOfType(val) && val is IConvertible)
                    {
                        val = Convert.ChangeType(val, pt.PropertyType);
                    }
                    pt.SetValue(this, val);
                }
            }
        }

        public void Write()
        {
            foreach (var pt in this.GetType().GetProperties())
            {
                var attrs = pt.GetCustomAttributes(typeof(RegValueAttribute), true);
                if (attrs.Length > 0)
                {
                    var attr = attrs[0] as RegValueAttribute;
                    // Writes the current property value with the tag's kind; SetValue creates the
                    // key if it is missing.
                    Registry.SetValue(KeyName, attr.ValueName, pt.GetValue(this), attr.ValueKind);
                }
            }
        }
    }
}
