/*
 * Merges a sorted source list into a sorted target list in place, in one forward pass. Matching
 * items are updated, missing ones are created and inserted, and target items absent from the
 * source are removed. The short Patch overload fills in the counters and forwards to the full one.
 * Callbacks let a caller skip a leading block of target items and stop at a trailing block, so
 * only the section in between is patched.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace home_file_manager {

    public static class CollectionUtil {

        public static void Patch<TTarget, TSource>(
            IList<TTarget> targetItems,
            IList<TSource> sourceItems,
            Func<TTarget, TSource, int> compareFn,
            Func<TSource, TTarget> createFn,
            Action<TTarget, TSource> updateFn = null,
            Func<TTarget, bool> breakFn = null,
            Func<TTarget, bool> skipFn = null) {
            int createCount, updateCount, removeCount;
            Patch(targetItems, sourceItems, compareFn, createFn, updateFn, breakFn, out createCount, out updateCount, out removeCount, skipFn);
        }

        public static void Patch<TTarget, TSource>(
            IList<TTarget> targetItems,
            IList<TSource> sourceItems,
            Func<TTarget, TSource, int> compareFn,
            Func<TSource, TTarget> createFn,
            Action<TTarget, TSource> updateFn,
            Func<TTarget, bool> breakFn,
            out int createCount,
            out int updateCount,
            out int removeCount,
            Func<TTarget, bool> skipFn) {
            // Absent callbacks become no-ops, so the loop below never has to check for null.
            if (updateFn == null) {
                updateFn = (targetItem, sourceItem) => { };
            }
            if (breakFn == null) {
                breakFn = targetItem => false;
            }
            if (skipFn == null) {
                skipFn = targetItem => false;
            }
            createCount = 0;
            updateCount = 0;
            removeCount = 0;
            int sourceIndex = 0;
            int targetIndex = 0;
            // Step past the leading items that skipFn accepts; they are never compared, updated or
            // removed.
            while (targetIndex < targetItems.Count) {
                TTarget targetItem = targetItems[targetIndex];
                if (!skipFn(targetItem)) {
                    break;
                }
                targetIndex++;
            }
            // Removals are deferred to the end so that indexes stay valid while items are inserted
            // during the walk.
            List<TTarget> removeItems = new List<TTarget>();
            while (sourceIndex < sourceItems.Count) {
                TSource sourceItem = sourceItems[sourceIndex++];
                int insertIndex = targetIndex;
                while (targetIndex < targetItems.Count) {
                    TTarget targetItem = targetItems[targetIndex];
                    if (breakFn(targetItem)) {
                        insertIndex = targetIndex;
                        break;
                    }
                    // Both lists must be sorted in the order compareFn defines: a negative result
                    // means the target item sorts before the source item, so it has no match in
                    // the source. Example: target A,C,D and source B,C end as B,C, with one
                    // create, one update and two removes.
                    int r = compareFn(targetItem, sourceItem);
                    if (r > 0) {
                        insertIndex = targetIndex;
                        break;
                    } else if (r == 0) {
                        updateFn(targetItem, sourceItem);
                        updateCount++;
                        insertIndex = -1;
                        targetIndex++;
                        break;
                    } else {
                        removeItems.Add(targetItem);
                    }
                    targetIndex++;
                }
                if (insertIndex != -1) {
                    targetItems.Insert(insertIndex, createFn(sourceItem));
                    createCount++;
                    targetIndex++;
                }
            }
            // Target items left after the last source item, up to the first breakFn match, have no
            // source match and are queued for removal.
            while (targetIndex < targetItems.Count) {
                TTarget targetItem = targetItems[targetIndex];
                if (breakFn(targetItem)) {
                    break;
                }
                removeItems.Add(targetItem);
                targetIndex++;
            }
            foreach (var targetItem in removeItems) {
                targetItems.Remove(targetItem);
                removeCount++;
            }
        }
    }
}
