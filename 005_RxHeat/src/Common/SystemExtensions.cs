/*
 * Adds type and thread description helpers that are used to build readable trace keys, and a walk
 * up a type's base classes.
 */
namespace RxHeat.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    public static class SystemExtensions
    {
        public static string DescribeType(this Type type)
        {
            var ret = type.Name;
            // Generic arguments are described recursively and joined with commas; for example,
            // Dictionary<string,int> gives "Dictionary`2<String,Int32>".
            if (type.IsGenericType)
                ret = type.Name + "<" +
                    type.GetGenericArguments().Select(gt => DescribeType(gt)).Aggregate((p, gt) => p += "," + gt).Trim(',') + ">";

            return ret;
        }

        public static string ToTraceString(this Thread thread, string key = null)
        {
            // With a null key the leading space is trimmed, giving for example "(Thread 5 / )" for
            // an unnamed thread.
            return string.Format("{0} (Thread {1} / {2})", key, thread.ManagedThreadId, thread.Name).Trim();
        }

        public static IEnumerable<Type> GetInheritancHierarchy(this Type type)
        {
            for (Type i = type; i != null; i = i.BaseType)
            {
                yield return i;
            }
        }
    }
}
