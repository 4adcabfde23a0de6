/*
 * Compares two string-keyed dictionaries by content: both null or the same instance count as
 * equal, otherwise counts must match and every key of self must be found in that with an equal
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace home_file_manager
{
    public static class DictionaryUtil
    {
        // IDictionary<string, object> の EqualsMethod は
        // 参照比較になってしまうので実装する。
        public static bool Equals(IDictionary<string, object> self, IDictionary<string, object> that)
        {
            if (object.ReferenceEquals(self, that)) return true;
            if (self == null || that == null) return false;
            if (self.Count != that.Count) return false;

            foreach (var thisKV in self)
            {
                if (!that.TryGetValue(thisKV.Key, out var thatValue))
                {
                    return false;
                }
                // object.Equals compares nested collections by reference unless their type
                // overrides Equals.
                if (!object.Equals(thisKV.Value, thatValue))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
