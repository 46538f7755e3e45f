/*
 * A string-based identifier for a target environment, with a predefined "local" id for the host.
 * Equality and hashing are delegated to StringId, and the operators are defined on top of them.
 */
namespace Pram {
    public sealed class EnvironmentId : StringId<EnvironmentId> {
        public EnvironmentId(string id) : base(id) {}

        public static readonly EnvironmentId Local = new EnvironmentId("local");

        public override int GetHashCode() => base.GetHashCode();

        public override bool Equals(object other) => base.Equals(other);

        public static bool operator !=(EnvironmentId id1, EnvironmentId id2) => !(id1 == id2);
        /// <summary>
        /// Casting to object avoids calling this operator again. Two nulls are equal, and null
        /// never equals a non-null id.
        /// </summary>
        public static bool operator ==(EnvironmentId id1, EnvironmentId id2) => ((object)id1 == null) ? ((object)id2 == null) : id1.Equals(id2);
    }
}
