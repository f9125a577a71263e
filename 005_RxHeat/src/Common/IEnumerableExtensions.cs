/*
 * Adds ForEach helpers over typed and untyped sequences, and ForEachI helpers that pass each list
 * index, optionally with its element. Each one throws ArgumentNullException for a null action
 * before it touches any element.
 */
namespace RxHeat.Common
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    public static class IEnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> enumerable, Action<T> actionOnEachElement)
        {
            if (actionOnEachElement == null)
                throw new ArgumentNullException("actionOnEachElement");

            foreach (var o in enumerable)
                actionOnEachElement(o);
        }


        /// <summary>
        /// Each element is cast to T, so an element of another type throws InvalidCastException
        /// partway through, after the earlier elements were already handled.
        /// </summary>
        public static void ForEach<T>(this IEnumerable enumerable, Action<T> actionOnEachElement)
        {
            if (actionOnEachElement == null)
                throw new ArgumentNullException("actionOnEachElement");

            foreach (var o in enumerable)
                actionOnEachElement((T)o);
        }


        public static void ForEachI<T>(this IList<T> list, Action<int> actionOnEachElement)
        {
            if (actionOnEachElement == null)
                throw new ArgumentNullException("actionOnEachElement");

            // Delegates to the index-and-element overload and drops the element.
            ForEachI<T>(list, (i, o) => actionOnEachElement(i));
        }
        public static void ForEachI<T>(this IList<T> list, Action<int, T> actionOnEachElement)
        {
            if (actionOnEachElement == null)
                throw new ArgumentNullException("actionOnEachElement");

            // list.Count is read on every pass, so a list that grows or shrinks during the loop
            // changes how many indexes are visited.
            for (int i = 0; i < list.Count; i++)
                actionOnEachElement(i, list[i]);
        }
    }
}
