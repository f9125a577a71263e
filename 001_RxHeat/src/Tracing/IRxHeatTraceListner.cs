/*
 * Receives traced errors with their details, and plain trace entries.
 */
using System;

namespace RxHeat.Tracing
{
    public interface IRxHeatTraceListner
    {
        void Error(Exception exception, TraceDetails traceDetails);
        void Trace(TraceDetails traceDetails);
    }
}
