using System;
using System.Collections.Generic;
using System.Linq;
using RxHeat.Tracing;
using Xunit;

// TraceManager is static: tests that swap its listeners must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RxHeat.Tests
{
    /// <summary>
    /// Keeps what it is handed, as "TRACE details" or "ERROR details", with the errors' exceptions.
    /// </summary>
    public class TraceRecorder : IRxHeatTraceListner
    {
        private readonly List<string> _lines = new List<string>();

        public readonly List<Exception> Errors = new List<Exception>();

        public static TraceRecorder AsDefault()
        {
            var recorder = new TraceRecorder();
            TraceManager.AssignDefaultTraceListener(recorder);
            return recorder;
        }

        public string[] Lines
        {
            get { lock (_lines) return _lines.ToArray(); }
        }

        public string[] With(string key, string text)
        {
            return Lines.Where(l => l.Contains("Key: " + key + " |") && l.Contains(text)).ToArray();
        }

        public void Error(Exception exception, TraceDetails traceDetails)
        {
            lock (_lines)
            {
                Errors.Add(exception);
                _lines.Add("ERROR " + traceDetails);
            }
        }

        public void Trace(TraceDetails traceDetails)
        {
            lock (_lines) _lines.Add("TRACE " + traceDetails);
        }
    }
}
