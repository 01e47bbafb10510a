/*
 * Event data holding a registry key name, value name and value, each set once by the constructor
 * and read-only afterwards.
 */
using System;

namespace LanraTec.Common.Services
{
    public class RegistryChangeEventArgs : EventArgs
    {
        public RegistryChangeEventArgs(string keyName, string valueName, object value)
        {
            KeyName = keyName;
            ValueName = valueName;
            Value = value;
        }

        public string KeyName { get; }

        public string ValueName { get; }

        /// <summary>
        /// Typed as object, so handlers must cast it to the type of the value they expect.
        /// </summary>
        public object Value { get; }
    }
}
