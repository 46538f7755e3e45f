using System;
using System.Linq;

namespace Pram
{
    /// <summary>
    /// A standardized property. Standardized properties provide a consistent
    /// format regardless of Pram provider or platform.
    ///
    /// A <see cref="StandardizedPropertyAttribute"/> must be associated with the type.
    /// </summary>
    /// <typeparam name="T"> Value type. </typeparam>
    public abstract class StandardizedProperty<T> : Property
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
        /// Create a property value from its definition and a value that it is to be set
        /// to.
        /// </summary>
        /// <param name="value">Value of the property.</param>
        internal StandardizedProperty(T value)
        {
            // Get description attribute
            var attr = GetType()
                .GetCustomAttributes(typeof(StandardizedPropertyAttribute), true)
                .Cast<StandardizedPropertyAttribute>().FirstOrDefault();

            // Check attribute is present
            if (attr == null)
            {
                // GetType() is the concrete subclass, so the attribute must sit on it or, since
                // inherit is true, on a base class. A missing attribute fails at construction
                // rather than later.
                throw new Exception(
                    $"Standardized property {GetType()} is missing {nameof(StandardizedPropertyAttribute)} attribute.");
            }

            // Key comes from the attribute and is already group-prefixed, e.g. "cpu.arch" for
            // CpuArchitecture.
            Key = attr.Name;
            Value = value;
        }
    }
}
