namespace RxHeat.Tests
{
    /// <summary>
    /// What 001's tracing writes where the two copies of the core differ.
    /// </summary>
    internal static class Expect
    {
        /// <summary>
        /// Elapsed time as seconds and fractions, as in "00.1234 Seconds".
        /// </summary>
        public const string Elapsed = @"\d\d\.\d* Seconds";
    }
}
