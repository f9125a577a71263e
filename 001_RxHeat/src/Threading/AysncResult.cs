/*
 * Immutable outcome of one asynchronous source: either a result value or the exception that ended
 * it, told apart by IsFaulted.
 */
using System;

namespace RxHeat.Threading
{
    public class AysncResult<TResult>
    {
        private readonly Exception _errorException;
        private readonly bool _isFaulted;
        private readonly TResult _result;

        /// <summary>
        /// Sets IsFaulted even when the exception passed is null, and leaves Result at its default.
        /// </summary>
        public AysncResult(Exception errorException)
            : this(errorException, true, default(TResult))
        {
        }

        /// <summary>
        /// Leaves ErrorException null and IsFaulted false.
        /// </summary>
        public AysncResult(TResult result)
            : this(null, false, result)
        {
        }

        private AysncResult(Exception errorException, bool isFaulted,
            TResult result)
        {
            _errorException = errorException;
            _isFaulted = isFaulted;
            _result = result;
        }

        public bool IsFaulted
        {
            get { return _isFaulted; }
        }

        public Exception ErrorException
        {
            get { return _errorException; }
        }

        public TResult Result
        {
            get { return _result; }
        }
    }
}
