/*
 * Runs body on its own long-running task for each element and blocks until every task ends,
 * rethrowing failures together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Pram
{
    public static class ParallelExtensions
    {
        public static void ForEachLongRunning<T>(this IEnumerable<T> source, Action<T> body)
        {
            Task.WaitAll(source.Select(e => Task.Factory.StartNew(() => body(e), TaskCreationOptions.LongRunning)).ToArray());
        }
    }
}
