namespace RxHeat.Tests
{
    /// <summary>
    /// What 005's tracing writes where the two copies of the core differ.
    /// </summary>
    internal static class Expect
    {
        /// <summary>
        /// Elapsed time as TimeSpan text, as in "00:00:00.1234567".
        /// </summary>
        public const string Elapsed = @"\d\d:\d\d:\d\d";
    }
}
