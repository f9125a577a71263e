/*
 * Keeps one trace listener per string key in a concurrent cache and builds missing ones with a
 * replaceable factory that falls back to the default listener type. DefaultTracer is the "RxHeat"
 * entry, which AssignDefaultTraceListener can swap, while AssignTraceListenerFactory affects only
 * listeners created later.
 */
namespace RxHeat.Tracing
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;
    using System.Diagnostics;
    using System.Diagnostics.Contracts;
    using global::RxHeat.Common;
    using NetClassProxy;
    public static class TraceManager
    {
        private static readonly ConcurrentDictionary<string, IRxHeatTraceListner> _tracer = new ConcurrentDictionary<string, IRxHeatTraceListner>();

        private static readonly Func<string, IRxHeatTraceListner> _defaultTraceListenerFunction = s => new DefaultRxHeatTraceListner(s);

        private static readonly ReaderWriterLockSlim TracerLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Null until assigned; the first GetTracer call with no factory set installs the default
        /// function here.
        /// </summary>
        private static Func<string, IRxHeatTraceListner> DefaultFactory { get; set; }

        /// <summary>
        /// The default trace listner
        /// </summary>
        public static IRxHeatTraceListner DefaultTracer
        {
            get { return GetTracer("RxHeat"); }
        }

        /// <summary>
        /// gets a key'd tracer
        /// </summary>
        /// <param name="tracerKey">the key to get</param>
        /// <returns>the tracer</returns>
        public static IRxHeatTraceListner GetTracer(string tracerKey)
        {
            // The listener argument is built before GetOrAdd runs, so a new one is created on each
            // call, but the one already cached for that key is what is returned.
            return _tracer.GetOrAdd(tracerKey,
                DefaultFactory == null
                    ? AssignTraceListenerFactory(_defaultTraceListenerFunction)(tracerKey)
                    : DefaultFactory(tracerKey));
        }


        public static Func<string, IRxHeatTraceListner> AssignTraceListenerFactory(Func<string, IRxHeatTraceListner> createTraceListenerFunction)
        {
            return DefaultFactory = createTraceListenerFunction;
        }


        /// <summary>
        /// Allows you to replace the default trace liste using code
        /// </summary>
        /// <param name="tracer"></param>
        public static void AssignDefaultTraceListener(IRxHeatTraceListner tracer)
        {
            if (tracer == null) return;
                _tracer.AddOrUpdate("RxHeat", x => tracer, (x, u) =>
                {
                    // When an entry already exists, the outgoing listener records the swap, naming
                    // both listener types, before it is replaced.
                    u.Trace(new TraceDetails("TraceManager",Thread.CurrentThread.ToTraceString(), () =>
                    $"Replacing RxHeat Default TraceListener {u.GetType().DescribeType()},{tracer.GetType().DescribeType()}"));
                    return tracer;
                });
        }
    }
}
