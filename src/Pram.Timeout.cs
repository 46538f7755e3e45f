using System;
using System.Diagnostics;

namespace Pram
{
    /// <summary>
    /// Represents a (possibly infinite) timeout for operating system operations.
    /// </summary>
    /// <remarks>Empty constructor creates an infinite timeout.</remarks>
    /// <param name="value">Timeout value in milliseconds or null for infinite.</param>
    public struct Timeout : IEquatable<Timeout>
    {
        /// <summary>
        /// Null means infinite, so default(Timeout) and the parameterless constructor both give
        /// Infinite. Equality and hashing use only this field: two infinite timeouts are equal, and
        /// an infinite one never equals a finite one, Zero included.
        /// </summary>
        private readonly TimeSpan? _value;

        /// <summary>
        /// Gets a value indicating whether the instance represents a finite timeout.
        /// </summary>
        /// <value><c>true</c> if this instance is finite; otherwise, <c>false</c>.</value>
        /// <remarks><see cref="Value"/> is available only when this value is <c>true</c>.</remarks>
        public bool IsFinite => _value != null;

        /// <summary>
        /// Gets a value indicating whether the instance represents a infinite timeout.
        /// </summary>
        /// <value><c>true</c> if this instance is infinite; otherwise, <c>false</c>.</value>
        /// <remarks>Value is not available when this value is <c>true</c>.</remarks>
        public bool IsInfinite => _value == null;

        /// <summary>
        /// Gets the timeout value.
        /// </summary>
        /// <exception cref="InvalidOperationException">Thrown if <see cref="Timeout.IsFinite"/> is false.</exception>
        public TimeSpan Value => _value.Value;

        /// <summary>
        /// Constructs a new instance of the <see cref="Timeout"/> struct.
        /// </summary>
        /// <param name="value">Timeout value in milliseconds or null for infinite.</param>
        public Timeout(TimeSpan? value)
        {
            // A null argument gives an infinite timeout. There is no range check, so a negative
            // span is kept and counts as expired at once, since any elapsed time exceeds it.
            _value = value;
        }

        /// <summary>
        /// Converts from <see cref="TimeSpan"/> to <see cref="Timeout"/>.
        /// </summary>
        /// <param name="value">Timeout value.</param>
        /// <returns>A timeout object.</returns>
        public static implicit operator Timeout(TimeSpan value) => new Timeout(value);

        /// <summary>
        /// Returns an infinite timeout value.
        /// </summary>
        public static Timeout Infinite => new Timeout();

        /// <summary>
        /// Returns a zero timeout value.
        /// </summary>
        public static Timeout Zero => new Timeout(TimeSpan.Zero);

        /// <summary>
        /// Creates a <see cref="Timeout"/> that is the specified number of minutes.
        /// </summary>
        /// <param name="value">The number of minutes that the new instance represents.</param>
        /// <returns>A timeout object for the number of minutes.</returns>
        public static Timeout FromMinutes(double value)
            => TimeSpan.FromMinutes(value);

        /// <summary>
        /// Creates a <see cref="Timeout"/> that is the specified number of seconds.
        /// </summary>
        /// <param name="value">The number of seconds that the new instance represents.</param>
        /// <returns>A timeout object for the number of seconds.</returns>
        public static Timeout FromSeconds(double value)
            => TimeSpan.FromSeconds(value);

        /// <summary>
        /// Creates a <see cref="Timeout"/> that is the specified number of milliseconds.
        /// </summary>
        /// <param name="value">The number of milliseconds that the new instance represents.</param>
        /// <returns>A timeout object for the number of milliseconds.</returns>
        public static Timeout FromMilliseconds(double value)
            => TimeSpan.FromMilliseconds(value);

        /// <summary>
        /// Determines whether the specified <see cref="Timeout"/> instances are considered equal.
        /// </summary>
        /// <param name="left">First timeout value</param>
        /// <param name="right">Second timeout value</param>
        /// <returns><c>true</c> if both values are equal; otherwise, <c>false</c></returns>
        public static bool operator ==(Timeout left, Timeout right) => left.Equals(right);

        /// <summary>
        /// Determines whether the specified <see cref="Timeout"/> instances are not considered equal.
        /// </summary>
        /// <param name="left">First timeout value</param>
        /// <param name="right">Second timeout value</param>
        /// <returns><c>true</c> if both values are not equal; otherwise, <c>false</c></returns>
        public static bool operator !=(Timeout left, Timeout right) => !(left == right);

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object"/> to compare with this instance.</param>
        /// <returns><c>true</c> if the specified <see cref="System.Object"/> is equal to this instance; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj) => obj is Timeout v ? Equals(v) : false;

        /// <summary>
        /// Determines whether the specified <see cref="Timeout"/> is equal to this instance.
        /// </summary>
        /// <param name="other">The <see cref="Timeout"/> to compare with this instance.</param>
        /// <returns><c>true</c> if the specified <see cref="Timeout"/> is equal to this instance; otherwise, <c>false</c>.</returns>
        public bool Equals(Timeout other) => _value == other._value;

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.</returns>
        public override int GetHashCode() => _value.GetHashCode();

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents this instance.</returns>
        public override string ToString()
        {
            // Checked first because Value throws InvalidOperationException for an infinite
            // timeout.
            if (IsInfinite)
                return "Infinite";

            // Uses TimeSpan's format, so five seconds prints "00:00:05".
            return Value.ToString();
        }

        /// <summary>
        /// Determines whether the specified time span has expired.
        /// </summary>
        /// <param name="stopwatch">Stopwatch tracking the elapsed time.</param>
        /// <returns><c>true</c> if the specified time span has expired; otherwise, <c>false</c>.</returns>
        public bool HasExpired(Stopwatch stopwatch)
            => IsFinite && _value < stopwatch.Elapsed;

        /// <summary>
        /// Determines whether the specified time span has expired.
        /// </summary>
        /// <param name="elapsedTime">The time that has elapsed.</param>
        /// <returns><c>true</c> if the specified time span has expired; otherwise, <c>false</c>.</returns>
        public bool HasExpired(TimeSpan elapsedTime)
            => IsFinite && _value < elapsedTime;

        /// <summary>
        /// Gets the time remaining until the specified time span has expired.
        /// </summary>
        /// <param name="stopwatch">Stopwatch tracking the elapsed time.</param>
        /// <returns><c>null</c> if the time-out is infinite; otherwise time left.</returns>
        public TimeSpan? TimeRemaining(Stopwatch stopwatch)
        {
            // An infinite timeout has no remaining time and returns null rather than a large span.
            if (IsInfinite)
                return null;

            // Read once so the comparison and the subtraction see the same instant. Two reads
            // could pass the timeout in between and give a negative result.
            var elapsedTime = stopwatch.Elapsed;

            // Clamped at zero: with a 5 s timeout, 3 s elapsed leaves 2 s and 7 s elapsed leaves
            // zero. HasExpired uses a strict comparison, so at exactly 5 s it is false while this
            // already returns zero.
            return elapsedTime > _value ? TimeSpan.Zero : _value - elapsedTime;
        }
    }
}
