namespace Pram
{
    public static class StringExtensions
    {
        /// <summary>
        /// The string without the suffix where it ends in it, else the string unchanged.
        /// </summary>
        public static string StripEnd(this string value, string suffix) =>
            value.EndsWith(suffix) ? value.Substring(0, value.Length - suffix.Length) : value;
    }
}
