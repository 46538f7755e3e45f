/*
 * Application identifier built on StringId. The == operator makes two nulls equal, never calls
 * Equals on a null left operand and otherwise delegates to Equals, and a plain string converts
 * implicitly.
 */
namespace Pram
{
    public class ApplicationId : StringId<ApplicationId>
    {
        public ApplicationId(string id) : base(id)
        {
        }

        public override int GetHashCode() => base.GetHashCode();
        public override bool Equals(object other) => base.Equals(other);

        public static bool operator !=(ApplicationId id1, ApplicationId id2) => !(id1 == id2);

        public static bool operator ==(ApplicationId id1, ApplicationId id2)
            => ReferenceEquals(id1, null) ? ReferenceEquals(id2, null) : id1.Equals(id2);

        public static implicit operator ApplicationId(string applicationId) => new ApplicationId(applicationId);
    }
}
