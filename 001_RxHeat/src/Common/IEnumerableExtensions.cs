using System;
using System.Collections;
using System.Collections.Generic;

namespace RxHeat.Common
{
    /// <summary>
    /// Extension helpers for running an action over sequences and lists, by element or by index.
    /// </summary>
    public static class IEnumerableExtensions
    {
        /// <summary>
        ///     see: http://stackoverflow.com/questions/200709/linq-version-of-foreach
        ///     Do some work on each element
        /// </summary>
        /// <typeparam name="T">Type of enumerable</typeparam>
        /// <param name="enumerable">enumerable</param>
        /// <param name="actionOnEachElement">Action<T> to be executed on each element</param>
        public static void ForEach<T>(this IEnumerable<T> enumerable, Action<T> actionOnEachElement)
        {
            // Only the action is checked; a null enumerable fails with NullReferenceException when
            // enumerated.
            if (actionOnEachElement == null)
                throw new ArgumentNullException("actionOnEachElement");

            foreach (T item in enumerable)
            {
                actionOnEachElement(item);
            }
        }

        /// <summary>
        /// Non-generic overload: each element is cast to T in the foreach, so an element of another
        /// type throws InvalidCastException.
        /// </summary>
        public static void ForEach<T>(this IEnumerable enumerable, Action<T> actionOnEachElement)
        {
            if (actionOnEachElement == null)
                throw new ArgumentNullException("actionOnEachElement");

            foreach (T item in enumerable)
            {
                actionOnEachElement(item);
            }
        }

        /// <summary>
        ///     Stupid method that provides the Index in the for each as opposed to typedElement
        /// </summary>
        /// <typeparam name="T">element type</typeparam>
        /// <param name="list">some list</param>
        /// <param name="actionOnEachElement">action on each element, providing the current index rather than element</param>
        public static void ForEachI<T>(this IList<T> list, Action<int> actionOnEachElement)
        {
            if (actionOnEachElement == null)
                throw new ArgumentNullException("actionOnEachElement");

            // Delegates to the index-and-element overload and ignores the element.
            list.ForEachI((i, o) => actionOnEachElement(i));
        }

        public static void ForEachI<T>(this IList<T> list, Action<int, T> actionOnEachElement)
        {
            if (actionOnEachElement == null)
                throw new ArgumentNullException("actionOnEachElement");

            // Count is read on every pass, so an action that adds to or removes from the list
            // changes how many indexes are visited.
            for (int i = 0; i < list.Count; i++)
            {
                actionOnEachElement(i, list[i]);
            }
        }
    }
}
