/*
 * Keeps one trace listener per key in a concurrent dictionary and creates missing ones through a
 * replaceable factory; the "RxHeat" key serves as DefaultTracer for the tracing extensions. The
 * factory applies only to keys not yet cached, while AssignDefaultTraceListener replaces the
 * "RxHeat" entry directly.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using RxHeat.Common;

namespace RxHeat.Tracing
{
    public static class TraceManager
    {
        private static readonly ConcurrentDictionary<string, IRxHeatTraceListner> _tracer = new ConcurrentDictionary<string, IRxHeatTraceListner>();
        /// <summary>
        /// Fallback factory that names each listener after its key.
        /// </summary>
        private static readonly Func<string, IRxHeatTraceListner> _defaultTraceListenerFunction = s => new DefaultRxHeatTraceListner(s);

        private static readonly ReaderWriterLockSlim TracerLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        /// <summary>
        /// Null until the first GetTracer call or AssignTraceListenerFactory sets it.
        /// </summary>
        private static Func<string, IRxHeatTraceListner> DefaultFactory { get; set; }

        public static IRxHeatTraceListner DefaultTracer
        {
            get
            {
                return GetTracer("RxHeat");
            }
        }

        public static IRxHeatTraceListner GetTracer(string tracerKey)
        {
           // The listener argument is evaluated before GetOrAdd runs, so the factory is invoked on
           // every call and its result is kept only when the key is new; the first call made with
           // no factory also installs the default one.
           return _tracer.GetOrAdd(tracerKey, DefaultFactory == null ? AssignTraceListenerFactory(_defaultTraceListenerFunction).Invoke(tracerKey) : DefaultFactory(tracerKey));
        }

        /// <summary>
        /// Affects only keys created afterwards, leaving listeners already cached in place; returns
        /// the factory it stored.
        /// </summary>
        public static Func<string, IRxHeatTraceListner> AssignTraceListenerFactory(Func<string, IRxHeatTraceListner> createTraceListenerFunction)
        {
            return DefaultFactory = createTraceListenerFunction;
        }

        public static void AssignDefaultTraceListener(IRxHeatTraceListner tracer)
        {
            // A null tracer is ignored.
            if (tracer == null) return;

            // When an entry already exists, the outgoing listener traces a message naming both
            // listener types before the new one takes its place.
            _tracer.AddOrUpdate("RxHeat", x => tracer,
                                (x, u) =>
                                {
                                    u.Trace(new TraceDetails("TraceManager", Thread.CurrentThread.ToTraceString(),
                                                             () =>
                                                             string.Format("Replacing RxHeat Default TraceListener {0},{1}",
                                                                           u.GetType().DescribeType(),
                                                                           tracer.GetType().DescribeType())));
                                    return tracer;
                                });
        }
    }
}
