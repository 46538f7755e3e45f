using System;
using System.Linq;
using NiceIO;
using Pram.Exceptions;

namespace Pram
{
    /// <summary>
    /// T is the deriving id type itself, so ids of different kinds never compare equal, even with
    /// the same text.
    /// </summary>
    public class StringId<T> where T : StringId<T>
    {
        string Data { get; }

        public StringId(string id)
        {
            // Null throws here. Otherwise the text is kept unchanged, including surrounding
            // whitespace.
            Data = id ?? throw new ArgumentException(nameof(id));
            // These characters we cant allow as we use them as seperator characters
            if ("\r\n\t".Any(Data.Contains))
            {
                throw new PramException($"Invalid ID '{Data}'", null);
            }
        }

        /// <summary>
        /// Characters invalid in a path become '_', so distinct ids can map to the same path.
        /// </summary>
        public NPath ToNPath()
        {
            return ToString().ToNPath().WithoutInvalidCharacters('_');
        }

        public override int GetHashCode()
        {
            // String.GetHashCode returns the hashcode provided by `Data`
            // The TId type is utterly irrelevant for the hashcode, so we just forward the request.
            // We need this check here since a `default(T)` contains a null reference instead of a valid string.
            if (Data == null)
            {
                return 0;
            }

            return Data.GetHashCode();
        }

        public override bool Equals(object other)
        {
            if (!(other is T otherAsT))
                return false;

            // Ordinal, case-sensitive comparison of the text.
            return Data.Equals(otherAsT.Data);
        }

        public override string ToString()
        {
            return Data;
        }
    }
}
