/*
 * Writes trace and error details to System.Diagnostics.Trace, tagged with the name given at
 * construction.
 */
using System;

namespace RxHeat.Tracing
{
    public class DefaultRxHeatTraceListner : IRxHeatTraceListner
    {
        private readonly string _tracerName;

        /// <summary>
        /// The constructor is internal, so only code in this assembly can create the listener.
        /// </summary>
        internal DefaultRxHeatTraceListner(string tracerName)
        {
            _tracerName = tracerName;
        }

        #region IRxHeatTraceListner Members

        public void Error(Exception exception, TraceDetails traceDetails)
        {
            // The format arguments are reordered, so the tracer name appears first, then the
            // details and then the exception text.
            System.Diagnostics.Trace.TraceError("ERROR {2}, {0}, Exception {1}", traceDetails, exception.ToString(), _tracerName);
        }

        public void Trace(TraceDetails traceDetails)
        {
            System.Diagnostics.Trace.TraceInformation("TRACE {0}, {1}", traceDetails, _tracerName);
        }

        #endregion
    }
}
