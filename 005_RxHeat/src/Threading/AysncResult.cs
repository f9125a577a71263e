/*
 * Holds the outcome of one asynchronous operation as either a result value or an error, marked by
 * IsFaulted. It is immutable once constructed.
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
        /// A faulted instance keeps Result at default(TResult), for example 0 for int, so callers
        /// need to check IsFaulted first.
        /// </summary>
        public AysncResult(Exception errorException)
            : this(errorException, true, default(TResult))
        {

        }

        public AysncResult(TResult result)
            : this(null, false, result)
        {
        }

        private AysncResult(Exception errorException, bool isFaulted, TResult result)
        {
            _errorException = errorException;
            _isFaulted = isFaulted;
            _result = result;
        }

        public bool IsFaulted { get { return _isFaulted; } }
        public Exception ErrorException { get { return _errorException; } }
        public TResult Result { get { return _result; } }
    }
}
