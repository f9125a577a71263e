/*
 * Holds one trace entry: a key, thread text, and either a fixed message or a function that
 * produces it. Each public constructor fills only one of the two. ToString joins all four fields
 * and runs the function at that moment, so the message text is built only when the entry is
 * rendered.
 */
using System;
using RxHeat.Common;

namespace RxHeat.Tracing
{
    public class TraceDetails
    {
        /// <summary>
        /// Constructors without threadInfo capture the current thread's label at construction, not
        /// when the entry is rendered.
        /// </summary>
        public TraceDetails(string key, Func<string> traceMessageExec)
            : this(key, System.Threading.Thread.CurrentThread.ToTraceString(), traceMessageExec)
        {
        }

        public TraceDetails(string key, string threadInfo, Func<string> traceMessageExec)
            : this(key, threadInfo, null, traceMessageExec)
        {
        }

        public TraceDetails(string key, string traceMessage)
            : this(key, System.Threading.Thread.CurrentThread.ToTraceString(), traceMessage)
        {
        }

        public TraceDetails(string key, string threadInfo, string traceMessage)
            : this(key, threadInfo, traceMessage, null)
        {
        }

        private TraceDetails(string key, string threadInfo, string traceMessage, Func<string> traceMessageExec)
        {
            Key = key;
            TraceMessageExec = traceMessageExec;
            TraceMessage = traceMessage;
            ThreadInfo = threadInfo;
        }

        public string Key { get; private set; }
        public string ThreadInfo { get; private set; }
        public string TraceMessage { get; private set; }
        public Func<string> TraceMessageExec { get; private set; }

        public override string ToString()
        {
            // Key "orders", thread "(Thread 5 / )" and a function returning "Subscribing" give
            // "Key: orders | (Thread 5 / ) | TraceMessage:  | TraceMessageBox:Subscribing"; an
            // exception from the function escapes ToString.
            return string.Format("Key: {0} | {1} | TraceMessage: {2} | TraceMessageBox:{3}",
                                 Key,
                                 ThreadInfo,
                                 TraceMessage,
                                 TraceMessageExec == null ? "null" : TraceMessageExec());
        }
    }
}
