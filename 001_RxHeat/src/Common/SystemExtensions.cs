/*
 * Builds readable text for tracing: a type name with its generic arguments expanded recursively, a
 * label for a thread, and a lazy walk from a type through its base types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RxHeat.Common
{
    public static class SystemExtensions
    {
        public static string DescribeType(this Type type)
        {
            var describedType = type.Name;

            // Generic arguments are described recursively and joined with commas, so
            // Dictionary<string, List<int>> gives "Dictionary`2<String,List`1<Int32>>", because
            // Name keeps the arity suffix.
            if (type.IsGenericType)
                describedType = type.Name
                                + "<"
                                + type.GetGenericArguments()
                                      .Select(gt => gt.DescribeType())
                                      .Aggregate((p, gt) => p += ("," + gt))
                                      .Trim(',')
                                + ">";

            return describedType;
        }

        public static string ToTraceString(this Thread thread, string key = null)
        {
            // Trim drops the leading space that a null key leaves, giving e.g. "(Thread 5 / )" for
            // an unnamed thread.
            return string.Format("{0} (Thread {1} / {2})", key, thread.ManagedThreadId, thread.Name).Trim();
        }

        public static IEnumerable<Type> GetInheritancHierarchy(this Type type)
        {
            // Yields the type itself first, then follows BaseType until it is null; nothing runs
            // until the result is enumerated.
            for (var i = type; i != null; i = i.BaseType) yield return i;
        }
    }
}
