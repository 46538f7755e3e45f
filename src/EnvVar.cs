/*
 * Names an environment variable and reads its current value on every access, so it picks up
 * changes made while the process runs.
 */
using System;
using NiceIO;

namespace Pram {
    public class EnvVar {
        public readonly string Name;

        public EnvVar(string name) {
            Name = name;
        }

        /// <summary>
        /// A null string converts to a null EnvVar rather than to one with a null name.
        /// </summary>
        public static implicit operator EnvVar(string name) => name == null ? null : new EnvVar(name);

        public string Value {
            get {
                var value = Environment.GetEnvironmentVariable(Name);
                // An empty value is reported as null, so set-but-empty and unset look the same to
                // callers.
                return string.IsNullOrEmpty(value) ? null : value;
            }
        }

        public NPath PathValue => Value?.ToNPath();
    }
}
