/*
 * General helpers for sequences and strings: lazy batching, emptiness checks, projection that
 * skips failures, quoting and joining strings, and deduplication by key.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pram
{
    public static class LinqExtensions
    {
        /// <summary>
        /// Lazily groups items into lists of bucketSize, with a shorter last list for the
        /// remainder: 5 items with size 2 give [a,b], [c,d], [e]. A new list starts after each
        /// yield, so buckets already yielded are not changed. With a size of zero or less the count
        /// never matches, and all items come out as one bucket.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> items, int bucketSize)
        {
            var bucket = new List<T>();

            foreach(var v in items)
            {
                bucket.Add(v);

                if(bucket.Count == bucketSize)
                {
                    yield return bucket;

                    bucket = new List<T>(bucketSize);
                }
            }

            if(bucket.Any())
                yield return bucket;
        }

        public static IEnumerable<T> ThrowIfEmpty<T>(this IEnumerable<T> values, string message = "Expected a non empty collection") => values.ThrowIfEmpty(new System.ArgumentException(message));
        /// <summary>
        /// Any() starts enumerating the sequence, and the same sequence is returned, so the caller
        /// enumerates a lazy source again.
        /// </summary>
        public static IEnumerable<T> ThrowIfEmpty<T>(this IEnumerable<T> values, System.Exception exception) => values.Any() ? values : throw exception;

        /// <summary>
        /// Lazily projects each item and drops any item whose selector throws; exceptions raised
        /// while enumerating the source itself are not caught.
        /// </summary>
        public static IEnumerable<TResult> SelectSkipExceptions<TSource, TResult>(this IEnumerable<TSource> source, System.Func<TSource, TResult> selector)
        {
            foreach (var item in source)
            {
                TResult result;
                try
                {
                    result = selector(item);
                }
                catch
                {
                    continue;
                }
                yield return result;
            }
        }
        
        public static string InQuotes(this string value)
        {
            return "\"" + value + "\"";
        }

        public static IEnumerable<string> InQuotes(this IEnumerable<string> value)
        {
            return value.Select(InQuotes);
        }
        
        public static string SeparateWithSpace(this IEnumerable<string> values)
        {
            return SeparateWith(values, " ");
        }
        
        public static string SeparateWith(this IEnumerable<string> values, string separator)
        {
            return string.Join(separator, values);
        }    
        
        public static string SeparateWithComma(this IEnumerable<string> values)
        {
            return SeparateWith(values, ",");
        }

        public static IEnumerable<T> AsEnumerable<T>(this T value)
        {
            yield return value;
        }

        /// <summary>
        /// Lazily keeps the first element for each key and skips later ones with an equal key,
        /// using the key type's default equality.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, T2>(this IEnumerable<T> @this, System.Func<T, T2> selector)
        {
            var processed = new HashSet<T2>();
            foreach (var s in @this)
            {
                var by = selector(s);
                if (!processed.Contains(by))
                {
                    yield return s;
                    processed.Add(by);
                }
            }
        }

        public static bool Empty<T>(this IEnumerable<T> collection)
        {
            return !collection.Any();
        }

        /// <summary>
        /// Lets a whole sequence be added through Add, including in collection initializers.
        /// </summary>
        public static void Add<T>(this List<T> list, IEnumerable<T> elements)
        {
            list.AddRange(elements);
        }
    }
}
