using System.Collections.Generic;

namespace Pram
{
    // Base type for properties which are not standardized in the format specification
    /// <summary>
    /// A read-only property with an arbitrary key/value.
    /// </summary>
    /// <typeparam name="T">Value type</typeparam>
    public class CustomProperty<T> : Property, ICustomProperty
    {
        /// <summary>
        /// Raw value of the property.
        /// </summary>
        public T Value { get; }

        /// <summary>
        /// Returns the same object as <see cref="Value"/> here.
        /// </summary>
        public override object RawValue => Value;

        /// <summary>
        /// Create a property value by specifying its custom group and type name as
        /// separate parameters.
        /// </summary>
        /// <param name="customGroup"> Custom group the property belongs to </param>
        /// <param name="name"> Simple property name </param>
        /// <param name="value"> Property value </param>
        public CustomProperty(string customGroup, string name, T value)
        {
            // Always prefixed with "custom.", so group "spam" and name "eggs" give
            // "custom.spam.eggs".
            Key = CustomPropertyKeyFrom(customGroup, name);
            Value = value;
        }

        /// <summary>
        /// Create a property value by specifying its full name.
        /// </summary>
        /// <param name="name"> Fully qualified name of the property </param>
        /// <param name="value"> Property value </param>
        public CustomProperty(string name, T value)
        {
            // The name only gets the "custom." prefix, so "spam.eggs" also gives
            // "custom.spam.eggs". The key/value pair constructor goes through here too.
            Key = CustomPropertyKeyFrom(name);
            Value = value;
        }

        /// <summary>
        /// Create a property value from a key/value pair.
        /// </summary>
        /// <param name="keyValuePair"> Key/value pair. Key is fully qualified name. </param>
        public CustomProperty(KeyValuePair<string, T> keyValuePair)
            : this(keyValuePair.Key, keyValuePair.Value)
        {
        }
    }
}
