using System;

namespace RxHeat.NetClassProxy
{
    /// <summary>
    /// Utility methods for creating immutable <seealso cref="Tuple{T1,T2}"/> instances.
    /// </summary>
    public static class Tuple
    {
        /// <summary>
        /// Lets the type arguments be inferred from the values, as in New(1, "a").
        /// </summary>
        public static Tuple<T1, T2> New<T1, T2>(T1 first, T2 second)
        {
            return new Tuple<T1, T2>(first, second);
        }
    }
}
