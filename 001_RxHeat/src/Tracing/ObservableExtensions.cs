/*
 * Adds tracing around Rx subscriptions: the Subscribe overloads wrap a stream so that subscribing,
 * errors, completion and, on request, each item are reported to TraceManager.DefaultTracer. A
 * subscription is identified by its key plus the hash code of the CompositeDisposable returned to
 * the caller. PerformanceTracker stores the start time under that pair, so error and completion
 * messages can state the elapsed seconds. TraceObservable and TraceItem write the per-item
 * messages and contain failures of the key and value delegates. TraceDisposable builds each
 * TraceDetails with a lazy message, so the message text is produced only when
 * TraceDetails.ToString runs.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using RxHeat.Common;

namespace RxHeat.Tracing
{
    public static class ObservableExtensions
    {
        /// <summary>
        /// Start times keyed by GetPerformanceKey; TraceSubscription adds an entry and the first
        /// elapsed-time report removes it, so a second report for the same subscription shows "~
        /// Seconds".
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> PerformanceTracker = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Traces every item, using its ToString as the value text.
        /// </summary>
        public static IObservable<T> TraceObservable<T>(this IObservable<T> stream,
                                                        Func<string> keyGenerator,
                                                        IDisposable trackSubscriptionDisposable = null)
        {
            return stream.TraceObservable(keyGenerator, i => i.ToString(), i => true, trackSubscriptionDisposable);
        }

        /// <summary>
        /// Traces every item, using value text from the caller's function.
        /// </summary>
        public static IObservable<T> TraceObservable<T>(this IObservable<T> stream,
                                                        Func<string> keyGenerator,
                                                        Func<T, string> getValueFunction,
                                                        IDisposable trackSubscriptionDisposable = null)
        {
            return stream.TraceObservable(keyGenerator, getValueFunction, i => true, trackSubscriptionDisposable);
        }

        public static IObservable<T> TraceObservable<T>(this IObservable<T> stream,
                                                        Func<string> keyGenerator,
                                                        Func<T, string> getValueFunction,
                                                        Func<T, bool> selectorFunction,
                                                        IDisposable trackSubscriptionDisposable)
        {
            // Do runs this for each item before passing it on. selectorFunction runs outside
            // TraceItem's try, so an exception it throws reaches the subscriber as OnError, while
            // failures inside TraceItem are contained.
            return stream.Do(item =>
                {
                    if (selectorFunction(item))
                        TraceItem(item, keyGenerator, getValueFunction, trackSubscriptionDisposable);
                });
        }

        /// <summary>
        /// Each delegate is guarded separately: a throwing key generator yields
        /// "ErrorGeneratingKey" and a throwing value function yields "ErrorGeneratingValue". Each
        /// failure is traced as an error, and the item is still traced with these placeholders.
        /// </summary>
        internal static void TraceItem<T>(T item,
                                          Func<string> keyGenerator,
                                          Func<T, string> getValueExpression,
                                          IDisposable trackSubscriptionDisposable,
                                          Exception exception = null)
        {
            // Deferred, so the type name is built only at the trace call; for a null item GetType
            // throws there, and the outer catch writes the error to Debug instead of to the
            // tracer.
            Func<string> describeTypeFun = () => item.GetType().DescribeType();
            try
            {
                string key;
                try
                {
                    key = keyGenerator();
                }
                catch (Exception e)
                {
                    key = "ErrorGeneratingKey";
                    TraceManager.DefaultTracer.Error(e,new TraceDetails(string.Empty, Thread.CurrentThread.ToTraceString(), key));
                }

                string value;

                try
                {
                     value = getValueExpression(item);
                }
                catch (Exception e)
                {
                    value = "ErrorGeneratingValue";
                    TraceManager.DefaultTracer.Error(e, new TraceDetails(key, Thread.CurrentThread.ToTraceString(key), value));
                }

                // The subscription's hash code prefixes the message, e.g. "HC:43942917 ==> Int32 /
                // 7" for the int 7; a non-null exception makes this an error entry.
                trackSubscriptionDisposable.TraceDisposable(key, string.Format("{0} / {1}", describeTypeFun(), value), exception);
            }
            catch (Exception e)
            {
                // Tracing failures end here and are written to Debug, so they do not reach the
                // observed stream.
                System.Diagnostics.Debug.WriteLine(string.Format("TraceItem Error:{0}", e));
            }
        }

        public static void TraceOnError(this IDisposable subscriptionDisposable, string observableKey, Exception ex)
        {
            // Traces the error with the elapsed time since TraceSubscription, which removes the
            // start entry.
            TraceDisposable(subscriptionDisposable,
                            observableKey,
                            "Observable Error, completed in " + subscriptionDisposable.GetPerformanceCostInSeconds(observableKey),
                            ex);
        }

        public static void TraceSubscription(this IDisposable subscriptionDisposable, string observableKey)
        {
            // TryAdd keeps an existing start time when the same disposable subscribes under the
            // same key again; the finally writes the Subscribing trace even if recording the time
            // fails.
            try
            {
                if (subscriptionDisposable != null)
                    PerformanceTracker.TryAdd(subscriptionDisposable.GetPerformanceKey(observableKey), DateTime.Now);
            }
            finally
            {
                TraceDisposable(subscriptionDisposable, observableKey, "Subscribing");
            }
        }

        public static void TraceOnCompleted(this IDisposable subscriptionDisposable, string observableKey)
        {
            // For example, completing 2.5 s after subscribing gives "Completed Subscription in
            // 02.5 Seconds".
            TraceDisposable(subscriptionDisposable,
                            observableKey,
                            "Completed Subscription in " + subscriptionDisposable.GetPerformanceCostInSeconds(observableKey));
        }

        private static string GetPerformanceKey(this IDisposable subscriptionDisposable, string observableKey)
        {
            // The key is observableKey plus the hash code, e.g. "orders-43942917"; a null
            // disposable gives "orders-~".
            return observableKey + "-" + (subscriptionDisposable != null ? subscriptionDisposable.GetHashCode().ToString() : "~");
        }

        private static string GetPerformanceCostInSeconds(this IDisposable subscriptionDisposable, string observableKey)
        {
            // Returns "NA" for a null disposable, and "~ Seconds" when the key was never recorded
            // or was already removed by an earlier report.
            if (subscriptionDisposable == null)
                return "NA";

            DateTime startTime;
            if (!PerformanceTracker.TryRemove(subscriptionDisposable.GetPerformanceKey(observableKey),out startTime))
                return "~ Seconds";

            // All the seconds with their fraction, so 65.2 s shows as "65.2".
            return (DateTime.Now - startTime).TotalSeconds.ToString("00.0#####", CultureInfo.InvariantCulture) + " Seconds";
        }

        public static void TraceDisposable(this IDisposable subscriptionDisposable,
                                           string observableKey,
                                           string message,
                                           Exception ex = null)
        {
            // Wraps the fixed message in a lambda, so both overloads share the lazy path.
            subscriptionDisposable.TraceDisposable(observableKey, () => message, ex);
        }

        public static void TraceDisposable(this IDisposable subscriptionDisposable,
                                           string observableKey,
                                           Func<string> message,
                                           Exception ex = null)
        {
            // ThreadInfo is captured now, on the calling thread, while message is evaluated only
            // when TraceDetails.ToString runs; a non-null ex goes to Error, otherwise the entry
            // goes to Trace.
            if (ex != null)
                TraceManager.DefaultTracer.Error(ex,
                                                 new TraceDetails(observableKey,
                                                                  Thread.CurrentThread.ToTraceString(),
                                                                  () => subscriptionDisposable.FormatWithHashCode(message())));

            else
                TraceManager.DefaultTracer.Trace(new TraceDetails(observableKey,
                                                                  Thread.CurrentThread.ToTraceString(),
                                                                  () => subscriptionDisposable.FormatWithHashCode(message())));
        }


        public static IDisposable Subscribe<T>(this IObservable<T> originalStream,
                                               string streamName,
                                               IObserver<T> observer,
                                               bool traceItems = false,
                                               Func<T,string> itemTraceSelectorFunc = null)
        {
            // Forwards the observer's three callbacks to the full overload.
            return Subscribe(originalStream, streamName, observer.OnNext, observer.OnError, observer.OnCompleted, traceItems, itemTraceSelectorFunc);
        }

        public static IDisposable Subscribe<T>(this IObservable<T> originalStream,
                                               string streamName,
                                               Action<T> onNext,
                                               bool traceItems = false,
                                               Func<T,string> itemTraceSelectorFunc = null)
        {
            // The null binds to onCompleted of the overload below, which then calls the full
            // overload with no error handler.
            return Subscribe(originalStream, streamName, onNext, null, traceItems, itemTraceSelectorFunc);
        }

        public static IDisposable Subscribe<T>(this IObservable<T> originalStream,
                                               string streamName,
                                               Action<T> onNext,
                                               Action onCompleted,
                                               bool traceItems = false,
                                               Func<T, string> itemTraceSelectorFunc = null)
        {
            // The positional null fills onError of the full overload.
            return Subscribe(originalStream, streamName, onNext, null, onCompleted, traceItems, itemTraceSelectorFunc);
        }

        /// <summary>
        /// Returns a CompositeDisposable whose disposal ends the source subscription and traces
        /// completion; its hash code and streamName identify the subscription in each trace,
        /// including item traces when traceItems is set.
        /// </summary>
        public static IDisposable Subscribe<T>(this IObservable<T> originalStream,
                                               string streamName,
                                               Action<T> onNext = null,
                                               Action<Exception> onError = null,
                                               Action onCompleted = null,
                                               bool traceItems = false,
                                               Func<T, string> itemTraceSelectorFunc = null)
        {
            IDisposable streamSubscription = null;
            // Declared before assignment so that the teardown lambda can capture the variable it
            // is being assigned to.
            CompositeDisposable iDisposable = null;
            iDisposable = new CompositeDisposable(Disposable.Create(() =>
                {
                    // streamSubscription is still null if disposal happens while stream.Subscribe
                    // is running.
                    if (streamSubscription != null) streamSubscription.Dispose();
                    iDisposable.TraceOnCompleted(streamName);
                }));

            // Start time is recorded before subscribing, so a source that finishes during
            // Subscribe is timed and its entry removed.
            iDisposable.TraceSubscription(streamName);

            // Item traces reuse streamName as the key and default to each item's ToString.
            var stream = !traceItems
                             ? originalStream
                             : originalStream.TraceObservable(() => streamName,
                                                              itemTraceSelectorFunc ?? (i => i.ToString()),
                                                              iDisposable);

            // An empty onNext is supplied when none is given.
            streamSubscription = stream.Subscribe(onNext ?? (x => { }),
                                                  ex =>
                                                  {
                                                      // The error is traced before the handler runs; with
                                                      // no onError the error is only traced, not rethrown.
                                                      iDisposable.TraceOnError(streamName, ex);

                                                      if (onError != null)
                                                          onError(ex);
                                                  },
                                                  () =>
                                                  {
                                                      if (onCompleted != null)
                                                          onCompleted();

                                                      // Skipped once the composite is disposed, since its
                                                      // teardown traces completion itself; a later Dispose
                                                      // traces again, and because the start time was
                                                      // already removed it shows "~ Seconds".
                                                      if (!iDisposable.IsDisposed)
                                                          iDisposable.TraceOnCompleted(streamName);
                                                  });
            return iDisposable;
        }

        private static string FormatWithHashCode(this IDisposable hashedObject, string message)
        {
            // Prefixes the object's hash code, e.g. "HC:43942917 ==> Subscribing"; null gives
            // "HC:NA".
            return string.Format("HC:{0} ==> {1}",
                                 (hashedObject == null ? "NA" : hashedObject.GetHashCode().ToString(CultureInfo.InvariantCulture)),
                                 message);
        }

        private static string FormatThreadMessage(string key, string message, params object[] args)
        {
            // message is used as a format string only when args are given, so with none any braces
            // in it pass through unchanged.
            return string.Format("{0} ====> {1}",
                                 Thread.CurrentThread,
                                 (args != null && args.Any() ? string.Format(message, args) : message));
        }
    }
}
