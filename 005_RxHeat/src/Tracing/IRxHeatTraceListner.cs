/*
 * Contract for sinks that receive trace details, with or without an exception.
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
