using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace LandaRia
{
    public static class SPIExtensions
    {
        /// <summary>
        /// Completes true when the handle is signalled, false on timeout, and cancelled when the
        /// token fires; -1 waits forever.
        /// </summary>
        public static Task<bool> WaitOneAsync(this WaitHandle waitHandle, CancellationToken cancellationToken, int timeoutMilliseconds = -1)
        {
            if (waitHandle == null)
                throw new ArgumentNullException(nameof(waitHandle));

            var tcs = new TaskCompletionSource<bool>();
            // Cancelling the token cancels the task; TrySetCanceled loses quietly if the wait
            // already completed, and the other way round.
            var ctr = cancellationToken.Register(() => tcs.TrySetCanceled());
            // Any negative timeout other than -1 also maps to an infinite wait here; 0 polls once
            // and completes false if the handle is not signalled.
            var timeout = timeoutMilliseconds > -1 ? TimeSpan.FromMilliseconds(timeoutMilliseconds) : Timeout.InfiniteTimeSpan;
            // executeOnlyOnce is true, so the callback runs at most once: true when signalled,
            // false when the timeout expires.
            var rwh = ThreadPool.RegisterWaitForSingleObject(waitHandle, (_, timedOut) => {
                if (timedOut)
                    tcs.TrySetResult(false);
                else
                    tcs.TrySetResult(true);
            }, null, timeout, true);

            var task = tcs.Task;
            // The registration and the token callback are released after completion whatever the
            // outcome, including cancellation; CancellationToken.None keeps this cleanup from
            // being skipped.
            task.ContinueWith(_ => { rwh.Unregister(null); ctr.Dispose(); return true; }, CancellationToken.None);
            return task;
        }
        /// <summary>
        /// Same as the overload above, without cancellation; the task ends only when the handle is
        /// signalled or the timeout expires.
        /// </summary>
        public static Task<bool> WaitOneAsync(this WaitHandle waitHandle, int timeoutMilliseconds = -1)
        {
            if (waitHandle == null)
                throw new ArgumentNullException(nameof(waitHandle));

            var timeout = timeoutMilliseconds > -1 ? TimeSpan.FromMilliseconds(timeoutMilliseconds) : Timeout.InfiniteTimeSpan;

            var tcs = new TaskCompletionSource<bool>();

            var rwh = ThreadPool.RegisterWaitForSingleObject(waitHandle, (_, timedOut) => {
                if (timedOut)
                    tcs.TrySetResult(false);
                else
                    tcs.TrySetResult(true);
            }, null, timeout, true);

            var task = tcs.Task;
            // The wait registration is released once the task completes, so the handle is not held
            // by the thread pool.
            task.ContinueWith(antecedent => { return rwh.Unregister(null); });
            return task;
        }

        /// <summary>
        /// Keys must be sorted by Comparer. Returns the index of the first key &gt;= MatchValue, or
        /// -1 when the list is empty or every key is smaller.
        /// </summary>
        public static int IndexOfFirstKeyGreaterOrEqual<TKey>(this IList<TKey> Keys, TKey MatchValue, IComparer<TKey> Comparer)
        {
            // iterative binary search
            if (Keys == null) { throw new ArgumentNullException("Keys"); }
            if (Comparer == null) { throw new ArgumentNullException("Comparer"); }

            if (Keys.Count == 0) { return -1; }
            // The first key already meets the bound, so index 0 is returned without searching;
            // this also covers an exact match at the start.
            if (Comparer.Compare(Keys[0], MatchValue) >= 0) { return 0; }

            // A match value above the last key has no key greater or equal, so -1 is returned;
            // with keys 1,3,5 and value 6 the result is -1.
            var CompareLast = Comparer.Compare(MatchValue, Keys[Keys.Count - 1]);
            if (CompareLast > 0) { return -1; }
            if (CompareLast == 0) { return Keys.Count - 1; }

            // binary search - Search in First to Last index for MatchValue for an index greater than MatchValue (if non exact match)
            var StartIndex = 0;// First index
            var EndIndex = Keys.Count - 1;   // last index
            while (StartIndex <= EndIndex)
            {
                var MiddleIndex = StartIndex + (EndIndex - StartIndex) / 2;
                var CompareResult = Comparer.Compare(Keys[MiddleIndex], MatchValue);
                if (CompareResult < 0) { StartIndex = MiddleIndex + 1; }
                else if (CompareResult == 0) { return MiddleIndex; }  // found exact match !
                else { EndIndex = MiddleIndex - 1; }
            }

            // No exact match: StartIndex has moved to the first key above MatchValue; with keys
            // 1,3,5 and value 4 the result is 2.
            return StartIndex;
        }

        /// <summary>
        /// Keys must be sorted by Comparer. Returns the index of the last key &lt;= MatchValue, or
        /// -1 when the list is empty or every key is larger.
        /// </summary>
        public static int IndexOfLastKeyLessOrEqual<TKey>(this IList<TKey> Keys, TKey MatchValue, IComparer<TKey> Comparer)
        {
            if (Keys == null) { throw new ArgumentNullException("Keys"); }
            if (Comparer == null) { throw new ArgumentNullException("Comparer"); }

            if (Keys.Count == 0) { return -1; }
            var CompareFirst = Comparer.Compare(MatchValue, Keys[0]);
            // A match value below the first key has no key less or equal, so -1 is returned.
            if (CompareFirst < 0) { return -1; }
            if (CompareFirst == 0) { return 0; }

            // A match value at or above the last key returns the last index; with keys 1,3,5 and
            // value 9 the result is 2.
            if (Comparer.Compare(MatchValue, Keys[Keys.Count - 1]) >= 0) { return Keys.Count - 1; }

            // binary search - Search in First to Last index for MatchValue for an index less than MatchValue (if non exact match)
            var StartIndex = 0;// First index
            var EndIndex = Keys.Count - 1;   // last index
            // The loop runs while StartIndex < EndIndex, so it can stop on a key greater than
            // MatchValue; the check after the loop corrects that.
            while (StartIndex < EndIndex)
            {
                var MiddleIndex = StartIndex + (EndIndex - StartIndex) / 2;
                var CompareResult = Comparer.Compare(Keys[MiddleIndex], MatchValue);
                if (CompareResult < 0)
                {
                    if (StartIndex != EndIndex) { StartIndex = MiddleIndex + 1; }
                }
                else if (CompareResult == 0) { return MiddleIndex; }  // found exact match !
                else { EndIndex = MiddleIndex - 1; }
            }

            // The loop can end with StartIndex on a key just above MatchValue, so step back one;
            // the early checks keep StartIndex above 0 here, so the result is never -1.
            return Comparer.Compare(Keys[StartIndex], MatchValue) > 0 ? StartIndex - 1 : StartIndex;
        }

        /// <summary>
        /// Collects values in key order from the first key &gt;= matchValue; string keys stop at
        /// the first one that does not start with matchValue under ordinal comparison.
        /// </summary>
        public static List<TValue> ChildList<TKey, TValue>(this SortedList<TKey, TValue> sortedList, TKey matchValue)
        {
            // Given a Sorted list of items where the TKey is itself sorted
            // This provides a List of Values corresponding to the Keys that match a parent value
            //    i.e. for string Key , then "BOB" => "BOB.TXT","BOB","BOB","BOBBY.TXT", but not "BO" even BO is less than BOB

            var ReturnList = new List<TValue>();

            // Find index of first match item (match or next higher value)
            var FirstMatchIndex = sortedList.Keys.IndexOfFirstKeyGreaterOrEqual(matchValue, sortedList.Comparer);
            if (FirstMatchIndex >= 0)
            {
                for (var i = FirstMatchIndex; i < sortedList.Keys.Count; i++)
                {
                    var Key = sortedList.Keys[i];
                    if (Key is string KeyString)
                    {
                        // String Handling
                        var CompareResult = sortedList.Comparer.Compare(Key, matchValue);
                        if (CompareResult != 0)
                        {
                            // The prefix test is ordinal while the search uses the list's
                            // comparer, so both need to agree on order for the break below to be
                            // reached correctly.
                            if ((matchValue is string ) && (KeyString.StartsWith((string)(object)matchValue, StringComparison.Ordinal)))
                            { // Not exactly match but child of it
                                ReturnList.Add(sortedList.Values[i]);
                            }
                            else
                            {
                                break;
                            }
                        }
                        else
                        {
                            // Exact match
                            ReturnList.Add(sortedList.Values[i]);
                        }
                    }
                    else
                    { // Non String Handling - assume a sortable type, and if child is gt parent then there is no more children

                        var CompareResult = sortedList.Comparer.Compare(Key, matchValue);
                        // Non-string keys past the start index all compare >= matchValue in a
                        // sorted list, so every remaining entry is added.
                        if (CompareResult >= 0)
                        {
                            ReturnList.Add(sortedList.Values[i]);
                        }
                        else
                        { // Child not match 
                            break;
                        }
                    }
                }
            }
            return ReturnList;
        }


        /// <summary>
        /// Same selection as ChildList, but keys are kept; keys in a SortedList are unique, so Add
        /// cannot hit a duplicate here.
        /// </summary>
        public static SortedList<TKey, TValue> ChildSortedList<TKey, TValue>(this SortedList<TKey, TValue> sortedList, TKey matchValue)
        {
            // Given a Sorted list of items where the TKey is itself sorted
            // This provides a List of Values corresponding to the Keys that match a parent value
            //    i.e. for string Key , then "BOB" => "BOB.TXT","BOB","BOB","BOBBY.TXT", but not "BO" even BO is less than BOB

            var ReturnList = new SortedList<TKey, TValue>();

            // Find index of first match item (match or next higher value)
            var FirstMatchIndex = sortedList.Keys.IndexOfFirstKeyGreaterOrEqual(matchValue, sortedList.Comparer);
            if (FirstMatchIndex >= 0)
            {
                for (var i = FirstMatchIndex; i < sortedList.Keys.Count; i++)
                {
                    var Key = sortedList.Keys[i];
                    if (Key is string KeyString)
                    {
                        // String Handling
                        var CompareResult = sortedList.Comparer.Compare(Key, matchValue);
                        if (CompareResult != 0)
                        {
                            if ((matchValue is string) && (KeyString.StartsWith((string)(object)matchValue, StringComparison.Ordinal)))
                            { // Not exactly match but child of it
                                ReturnList.Add(Key, sortedList.Values[i]);
                            }
                            else
                            {
                                break;
                            }
                        }
                        else
                        {
                            // Exact match
                            ReturnList.Add(Key, sortedList.Values[i]);
                        }
                    }
                    else
                    { // Non String Handling - assume a sortable type, and if child is gt parent then there is no more children

                        var CompareResult = sortedList.Comparer.Compare(Key, matchValue);
                        if (CompareResult >= 0)
                        {
                            ReturnList.Add(Key, sortedList.Values[i]);
                        }
                        else
                        { // Child not match 
                            break;
                        }
                    }
                }
            }
            return ReturnList;
        }

        /// <summary>
        /// matchValue must be a string; any other type makes MatchParent null and LastIndexOf
        /// throws. The result runs from the nearest folder key upward, ending with the root.
        /// </summary>
        public static List<TValue> ParentFolderList<TKey, TValue>(this SortedList<TKey, TValue> sortedList, TKey matchValue)
        {
            // Given a Sorted list of items where the TKey is itself sorted - and a key prefix ending with "\", but not the root folder ("\")
            // This provides a List of Values corresponding to the Keys that match the path containing the matchValue
            //    i.e. for string Key , then "\BOB\BOBBY.TXT" would return "\BOB\", and '\'

            var ReturnList = new List<TValue>();
            var MatchParent = (matchValue as string);

            // Trim matchValue to End with '\'
            var LastIndex = MatchParent.LastIndexOf('\\');
            // A path with no backslash, or whose only backslash is at index 0 such as "\A.TXT",
            // yields an empty list.
            if (LastIndex <=0)
            {
                // If no '\' in filepart return empty list
                return ReturnList;
            }
            // Keeps the folder part including its trailing backslash: "\BOB\BOBBY.TXT" becomes
            // "\BOB\".
            var MatchValueChild = MatchParent.Substring(0, LastIndex +1);
            TKey MatchValueChildK = (TKey)(object)MatchValueChild;
            var FilePartRoot = "";
            // The search starts at index 1 to skip the leading root backslash: for "\BOB\SUB\"
            // FirstSlash is 4 and FilePartRoot is "\BOB\".
            var FirstSlash = MatchValueChild.IndexOf('\\', 1); // '\' anywhere after first character
            if (FirstSlash > 0)
            { // i.e. (str.Substring(0,FirstSlash+1))
                FilePartRoot = MatchValueChild.Substring(0, FirstSlash + 1);
            }

            // Find index of last match item (match or next lower value)
            var LastMatchIndex = sortedList.Keys.IndexOfLastKeyLessOrEqual(MatchValueChildK, sortedList.Comparer);
            if (LastMatchIndex  >= 0)
            {
                for (var i = LastMatchIndex; i >= 0; i--)
                {
                    var Key = sortedList.Keys[i];
                    if (Key is string KeyString)
                    {
                        // String Handling
                        if (!KeyString.EndsWith("\\", StringComparison.Ordinal) || ( KeyString == MatchParent))
                        {
                            // Not a folder or parent so continue filter
                            continue; 
                        }
                        else
                        {
                            // Exact or Child match then add otherwise stop search as this is not a child of match (so no more matches). for strings.
                            if (MatchValueChild.StartsWith(KeyString, StringComparison.Ordinal))
                            { 
                                // Found Child folder - Add value to list
                                ReturnList.Add(sortedList.Values[i]);
                            }
                            else
                            {
                                // Not exactly match but child of it - note root is '\' and we need to match first part of '\filepart\' too
                                if (String.Compare(KeyString, FilePartRoot,StringComparison.Ordinal) < 0)
                                {
                                    var RootIndex = sortedList.IndexOfKey((TKey)(object)"\\");
                                    if (RootIndex >= 0 && RootIndex < i && MatchValueChild.StartsWith("\\", StringComparison.Ordinal))
                                    {
                                        ReturnList.Add(sortedList.Values[RootIndex]);
                                    }
                                    break; // <- Need to do this as we may have reached the end of our search
                                }
                                continue; 
                            }
                        }
                    }
                    else
                    { 
                        // Non String Handling - assume a sortable type, and if child is gt parent then there is no more children

                        var CompareResult = sortedList.Comparer.Compare(Key, matchValue);
                        // Non-string keys cannot reach this branch, since the cast of
                        // MatchValueChild to TKey above throws first for them.
                        if (CompareResult < 0)
                        {
                            ReturnList.Add(sortedList.Values[i]);
                        }
                        else
                        { // Child not match 
                            break;
                        }
                    }
                }
            }
            return ReturnList;
        }

        /// <summary>
        /// Same as ParentFolderList but returns the ancestor folders keyed by their paths.
        /// </summary>
        public static SortedList<TKey, TValue> ParentFolderSortedList<TKey, TValue>(this SortedList<TKey, TValue> sortedList, TKey matchValue)
        {
            // Given a Sorted list of items where the TKey is itself sorted - and a key prefix ending with "\", but not the root folder ("\")
            // This provides a Sorted List of Values corresponding to the Keys that match the path containing the matchValue
            //    i.e. for string Key , then "\BOB\BOBBY.TXT" would return "\BOB\", and '\'

            var ReturnList = new SortedList<TKey, TValue>();
            var MatchParent = (matchValue as string);

            // Trim matchValue to End with '\'
            var LastIndex = MatchParent.LastIndexOf('\\');
            if (LastIndex <= 0)
            {
                // If no '\' in filepart return empty list
                return ReturnList;
            }
            var MatchValueChild = MatchParent.Substring(0, LastIndex + 1);
            TKey MatchValueChildK = (TKey)(object)MatchValueChild;
            var FilePartRoot = "";
            var FirstSlash = MatchValueChild.IndexOf('\\', 1); // '\' anywhere after first character
            if (FirstSlash > 0)
            { // i.e. (str.Substring(0,FirstSlash+1))
                FilePartRoot = MatchValueChild.Substring(0, FirstSlash + 1);
            }

            // Find index of last match item (match or next lower value)
            var LastMatchIndex = sortedList.Keys.IndexOfLastKeyLessOrEqual(MatchValueChildK, sortedList.Comparer);
            if (LastMatchIndex >= 0)
            {
                for (var i = LastMatchIndex; i >= 0; i--)
                {
                    var Key = sortedList.Keys[i];
                    if (Key is string KeyString)
                    {
                        // String Handling
                        if (!KeyString.EndsWith("\\", StringComparison.Ordinal) || (KeyString == MatchParent))
                        {
                            // Not a folder or parent so continue filter
                            continue;
                        }
                        else
                        {
                            // Exact or Child match then add otherwise stop search as this is not a child of match (so no more matches). for strings.
                            if (MatchValueChild.StartsWith(KeyString, StringComparison.Ordinal))
                            {
                                // Found Child folder - Add value to list
                                ReturnList.Add(Key, sortedList.Values[i]);
                            }
                            else
                            {
                                // Not exactly match but child of it - note root is '\' and we need to match first part of '\filepart\' too
                                if (String.Compare(KeyString, FilePartRoot, StringComparison.Ordinal) < 0)
                                {
                                    var RootIndex = sortedList.IndexOfKey((TKey)(object)"\\");
                                    if (RootIndex >= 0 && RootIndex < i && MatchValueChild.StartsWith("\\", StringComparison.Ordinal))
                                    {
                                        ReturnList.Add(sortedList.Keys[RootIndex], sortedList.Values[RootIndex]);
                                    }
                                    break; // <- Need to do this as we may have reached the end of our search
                                }
                                continue;
                            }
                        }
                    }
                    else
                    {
                        // Non String Handling - assume a sortable type

                        var Comparison = sortedList.Comparer.Compare(Key, matchValue);
                        if (Comparison < 0)
                        {
                            ReturnList.Add(Key, sortedList.Values[i]);
                        }
                    }
                }
            }
            return ReturnList;
        }

    }
}
