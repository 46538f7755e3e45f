/*
 * Returns the value of the first custom property whose key equals the key built from the group and
 * name, or from the name alone, and default(T) when none matches.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pram
{
    public static class PropertyExtensions
    {
        public static T ValueOf<T>(this IEnumerable<CustomProperty<T>> properties, string customGroup, string name) =>
            properties.Where(p => p.Key == Property.CustomPropertyKeyFrom(customGroup, name)).Select(p => p.Value)
                .FirstOrDefault();

        public static T ValueOf<T>(this IEnumerable<CustomProperty<T>> properties, string name) =>
            properties.Where(p => p.Key == Property.CustomPropertyKeyFrom(name)).Select(p => p.Value)
                .FirstOrDefault();
    }
}
