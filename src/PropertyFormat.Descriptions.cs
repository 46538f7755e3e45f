using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pram
{
    /// <summary>
    /// Used to denote a standardized property that is defined in this format specification
    /// document. Where possible, these properties should be used by a controller when
    /// writing environment information in order to provide consistency among Pram
    /// implementations.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class StandardizedPropertyAttribute : Attribute
    {
        public Property.Group Group { get; }
        public string Name { get; }
        public string Description { get; }

        /// <summary>
        /// Marks a property class with its group, key and description.
        /// StandardizedProperty&lt;T&gt; reads it from the concrete type to set Key, so every
        /// standardized subclass needs one.
        /// </summary>
        public StandardizedPropertyAttribute(
            Property.Group group,
            string name,
            string description)
        {
            Group = group;
            // Key is the lowercased group name, a dot and the name. For example, Group.Env with
            // "version" gives "env.version".
            Name = group.ToString().ToLower() + "." + name;
            Description = description;
        }
    }

    /// <summary>
    /// Base type for all properties that can be read from an application or environment.
    /// </summary>
    public abstract class Property
    {
        /// <summary>
        /// The unique key which identifies the property (e.g. "env.version" or "spam.eggs").
        /// </summary>
        public string Key { get; protected set; }

        /// <summary>
        /// A raw object which may be used to determined the property type.
        /// </summary>
        public abstract object RawValue { get; }

        /// <summary>
        /// An object that may be serialized to represent the property value.
        /// </summary>
        public virtual object SerializationValue => RawValue;

        /// <summary>
        /// Renders one YAML mapping line. An EnvVersion of 1.2.3 gives "env.version: 1.2.3", and
        /// values that need quoting come out single-quoted.
        /// </summary>
        public override string ToString()
            => Key.ToYaml() + ": " + SerializationValue.ToYaml();

        /// <summary>
        /// Member names, lowercased, are the key prefixes ("env", "cpu", "custom"), so renaming a
        /// member changes every key in that group.
        /// </summary>
        public enum Group
        {
            Env,
            Cpu,
            Custom,
        }

        /// <summary>
        /// Key for a non-standardized property.
        /// </summary>
        /// <param name="customGroup">Custom property group</param>
        /// <param name="name">Unqualified name of the property</param>
        /// <returns>Fully qualified name of the property</returns>
        public static string CustomPropertyKeyFrom(string customGroup, string name)
            => CustomPropertyKeyFrom(customGroup + "." + name);

        /// <summary>
        /// Key for a non-standardized property.
        /// </summary>
        /// <param name="name">Fully qualified name of the property</param>
        /// <returns>Fully qualified name of the property</returns>
        public static string CustomPropertyKeyFrom(string name)
            => Pram.Property.Group.Custom.ToString().ToLower() + "." + name;

        /// <summary>
        /// Nobody but us shall inherit.
        ///
        /// Needed to replicate a sealed hierarchy due to C#'s lack of support.
        /// </summary>
        protected Property()
        {
        }

        /// <summary>
        /// Names the environment (e.g. "Windows NT 6.3.1745", "Steam Linux Runtime 0.20200218.0").
        /// </summary>
        [StandardizedProperty(Pram.Property.Group.Env, "name", "Human readable name of the environment.")]
        public sealed class EnvName : StandardizedProperty<string>
        {
            public EnvName(string value) : base(value)
            {
            }
        }

        /// <summary>
        /// Supported architectures of the operating system (e.g. `["arm64", "x64"]`).
        /// </summary>
        [StandardizedProperty(Pram.Property.Group.Env, "supported_archs", "An array of supported application architectures.")]
        public sealed class EnvSupportedArchitectures : StandardizedProperty<IEnumerable<ArchitectureId>>
        {
            /// <summary>
            /// The base constructor runs first, so Key and Value are already set when the emptiness
            /// check runs.
            /// </summary>
            public EnvSupportedArchitectures(IEnumerable<ArchitectureId> value)
                : base(value)
            {
                value.ThrowIfEmpty("Expected a non empty collection");
            }

            /// <summary>
            /// Convenience constructor. Same as calling the enumerable equivalent constructor
            /// and providing an inline array.
            /// </summary>
            /// <param name="value">Architectures supported by the OS.</param>
            public EnvSupportedArchitectures(params ArchitectureId[] value)
                : base(value)
            {
                // Calling with no arguments passes an empty array, which this check is meant to
                // reject. The array itself becomes the value.
                value.ThrowIfEmpty("Expected a non empty collection");
            }
        }

        /// <summary>
        /// Semantic version of the environment.
        /// </summary>
        [StandardizedProperty(Pram.Property.Group.Env, "version", "Version of the environment or operating system.")]
        public sealed class EnvVersion : StandardizedProperty<Version>
        {
            public EnvVersion(Version value) : base(value)
            {
            }
        }

        /// <summary>
        /// Primary processor architecture (e.g. "x64", "arm64")
        /// </summary>
        [StandardizedProperty(Pram.Property.Group.Cpu, "arch", "Primary CPU architecture.")]
        public sealed class CpuArchitecture : StandardizedProperty<ArchitectureId>
        {
            public CpuArchitecture(ArchitectureId value) : base(value)
            {
            }
        }
    }
}
