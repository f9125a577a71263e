/*
 * Writes RxHeat trace and error entries to System.Diagnostics.Trace, tagging each entry with the
 * tracer name fixed at construction.
 */
using System;
using System.Diagnostics;

namespace RxHeat.Tracing
{
    public class DefaultRxHeatTraceListner : IRxHeatTraceListner
    {
        private readonly string _tracerName;

        /// <summary>
        /// The constructor is internal, so code outside the assembly gets instances through
        /// TraceManager's default factory.
        /// </summary>
        internal DefaultRxHeatTraceListner(string tracerName)
        {
            _tracerName = tracerName;
        }

        public void Error(Exception exception, TraceDetails traceDetails)
        {
            // Rendering traceDetails calls its ToString, which runs any lazy message.
            System.Diagnostics.Trace.TraceError("ERROR {2}, {0}, Exception {1}", traceDetails, exception.ToString(), _tracerName);
        }

        public void Trace(TraceDetails traceDetails)
        {
            System.Diagnostics.Trace.TraceInformation("TRACE {0}, {1}", traceDetails, _tracerName);
        }
    }
}
