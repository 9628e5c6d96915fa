/*
 * Two extension helpers. WithCancellation stops waiting on a task when a token fires, and
 * ClearAndAddRange replaces a dictionary's contents with another's.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TuyaSmart.Util
{
    public static class Extensions
    {
        /// <summary>Waits for the task, or throws OperationCanceledException once the token is cancelled.</summary>
        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            var cancelled = new TaskCompletionSource<bool>();
            // If the token is already cancelled, Register runs the callback at once, so WhenAny
            // returns immediately. Leaving the using block unhooks the callback. The awaited task
            // itself keeps running; only the wait ends.
            using (cancellationToken.Register(() => cancelled.TrySetResult(true)))
            {
                if (task != await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false))
                    throw new OperationCanceledException(cancellationToken);
            }
            return await task.ConfigureAwait(false);
        }

        public static void ClearAndAddRange<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, Dictionary<TKey, TValue> other)
        {
            dictionary.Clear();
            // The entries are added with Add under this dictionary's comparer, so keys that differ
            // only for the other dictionary's comparer throw ArgumentException.
            foreach (var pair in other)
                dictionary.Add(pair.Key, pair.Value);
        }
    }
}
