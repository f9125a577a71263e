namespace RxHeat.Tracing
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.Reactive;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Threading;
    using System.Diagnostics.Contracts;
    using System.Globalization;
    using System.Linq;
    using global::RxHeat.Common;
    using global::RxHeat.NetClassProxy;
    /// <summary>
    /// Extensions that trace an observable's items, subscription, errors and completion through
    /// TraceManager.DefaultTracer, and time each subscription from its start to its completion,
    /// error or disposal.
    /// </summary>
    public static class ObservableExtensions
    {
        /// <summary>
        /// Extension method to trace out the values of the observable
        /// </summary>
        /// <typeparam name="T">the item types</typeparam>
        /// <param name="stream">the observable stream</param>
        /// <param name="keyGenerator">the key</param>
        /// <returns>the newly traced out observable</returns>
        public static IObservable<T> TraceObservable<T>(this IObservable<T> stream, Func<string> keyGenerator,
            IDisposable trackSubscriptionDisposable = null)
        {
            // Traces every item, using ToString for the value text.
            return stream.TraceObservable(keyGenerator, i => i.ToString(), i => true, trackSubscriptionDisposable);
        }

        /// <summary>
        /// Extension method to trace out the values of the observable
        /// </summary>
        /// <typeparam name="T">the item types</typeparam>
        /// <param name="stream">the observable stream</param>
        /// <param name="keyGenerator">the key</param>
        /// <param name="getValueFunction">a functions to retrieve the value</param>
        /// <returns>the newly traced out observable</returns>
        public static IObservable<T> TraceObservable<T>(this IObservable<T> stream, Func<string> keyGenerator,
            Func<T, string> getValueFunction, IDisposable trackSubscriptionDisposable = null)
        {
            // Traces every item, using the given function for the value text.
            return stream.TraceObservable(keyGenerator, getValueFunction, i => true, trackSubscriptionDisposable);
        }

        /// <summary>
        /// Extension method to trace out the values of the observable
        /// </summary>
        /// <typeparam name="T">the item types</typeparam>
        /// <param name="stream">the observable stream</param>
        /// <param name="keyGenerator">the key</param>
        /// <param name="getValueFunction">a function to retrieve the value</param>
        /// <param name="selectorFunction">a function to let me decide where/if to trace</param>
        /// <returns>the newly traced out observable</returns>
        public static IObservable<T> TraceObservable<T>(this IObservable<T> stream, Func<string> keyGenerator,
            Func<T, string> getValueFunction, Func<T, bool> selectorFunction, IDisposable trackSubscriptionDisposable
            )
        {
            // ReSharper disable once ImplicitlyCapturedClosure
            return stream.Do(item => { if (selectorFunction(item)) TraceItem(item, keyGenerator, getValueFunction, trackSubscriptionDisposable); });
        }

        /// <summary>
        /// Traces one item as "type / value" against the subscription. Failures in the key or value
        /// functions are traced as errors and replaced with marker text, so one bad item never
        /// breaks the stream.
        /// </summary>
        internal static void TraceItem<T>(T item, Func<string> keyGenerator, Func<T, string> getValueExpression, IDisposable trackSubscriptionDisposable, Exception exception = null)
        {
            // ReSharper disable once ImplicitlyCapturedClosure
            Func<string> itemType = () => item.GetType().DescribeType();
            // The outer catch covers whatever the inner ones do not, such as a null item, whose
            // type lookup throws. That failure goes only to Debug output and the item is not
            // traced.
            try
            {
                string key;
                // The key is produced first because the value-error trace below reports under it.
                try
                {
                    key = keyGenerator();
                }
                catch (Exception ex)
                {
                    key = "ErrorGeneratingKey";
                    // ReSharper disable once PossiblyMistakenUseOfParamsMethod
                    TraceManager.DefaultTracer.Error(ex, new TraceDetails(string.Empty, System.Threading.Thread.CurrentThread.ToTraceString(), key));
                }
                string value;
                try
                {
                    value = getValueExpression(item);
                }
                catch (Exception ex)
                {
                    value = "ErrorGeneratingValue";
                    // ReSharper disable once PossiblyMistakenUseOfParamsMethod
                    TraceManager.DefaultTracer.Error(ex, new TraceDetails(key, System.Threading.Thread.CurrentThread.ToTraceString(key), value));
                }

                 // exception is passed through, so the trace is logged as an error when one is
                 // given.
                 trackSubscriptionDisposable.TraceDisposable(key, $"{itemType()} / {value}", exception);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(string.Format("TraceItem Error:{0}", ex));
            }
        }

        /// <summary>
        /// Used to trace out an error on a subscription
        /// </summary>
        /// <param name="subscriptionDisposable">the actual disposable</param>
        /// <param name="observableKey">the key to use for this observable</param>
        /// <param name="ex">the error</param>
        public static void TraceOnError(this IDisposable subscriptionDisposable, string observableKey, Exception ex)
        {
            // Reading the cost also removes the start time, so a later completion or disposal
            // trace for the same subscription reports "~ Seconds".
            subscriptionDisposable.TraceDisposable(observableKey, "Observable Error, completed in " + GetPerformanceCostInSeconds(subscriptionDisposable, observableKey), ex);
        }

        /// <summary>
        /// Records when the subscription started, so completion, error or disposal can report how
        /// long it lasted.
        /// </summary>
        public static void TraceSubscription(this IDisposable subscriptionDisposable, string observableKey)
        {
            // The finally block makes sure "Subscribing" is traced even if recording the start
            // time fails.
            try
            {
                // A null subscription gets no start time, and its cost later reads "NA". TryAdd
                // keeps the first start time if the same key is added again.
                if (subscriptionDisposable != null)
                    PerformanceTracker.TryAdd(GetPerformanceKey(subscriptionDisposable, observableKey), DateTime.Now);
            }
            finally
            {
                subscriptionDisposable.TraceDisposable(observableKey, "Subscribing");
            }
        }

        /// <summary>
        /// Traces completion with the time since TraceSubscription. Like errors, this consumes the
        /// start time.
        /// </summary>
        public static void TraceOnCompleted(this IDisposable subscriptionDisposable, string observableKey)
        {
            subscriptionDisposable.TraceDisposable(observableKey, "Completed Subscription in " + GetPerformanceCostInSeconds(subscriptionDisposable, observableKey));

        }

        /// <summary>
        /// The key is unique per subscription object, not just per stream name. For example,
        /// "Prices" with hash 12345 gives "Prices-12345", and a null subscription gives "Prices-~".
        /// </summary>
        private static string GetPerformanceKey(IDisposable subscriptionDisposable, string observableKey)
        {
            return observableKey + "-" + (subscriptionDisposable != null ? subscriptionDisposable.GetHashCode().ToString() : "~");
           
        }

        /// <summary>
        /// Returns "NA" for a null subscription and "~ Seconds" when no start time is recorded.
        /// Otherwise it returns the elapsed TimeSpan text, such as "00:00:02.5000000".
        /// </summary>
        private static string GetPerformanceCostInSeconds(IDisposable subscriptionDisposable, string observableKey)
        {
            if (subscriptionDisposable == null) return "NA";
            var key = GetPerformanceKey(subscriptionDisposable, observableKey);
            DateTime startTime;
            if (!PerformanceTracker.TryRemove(key, out startTime)) return "~ Seconds";
            return (DateTime.Now - startTime).ToString();
        }

        // ReSharper disable once InconsistentNaming
        private static readonly ConcurrentDictionary<string, DateTime> PerformanceTracker = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Used to trace out in an editor friendly way
        /// </summary>
        /// <param name="subscriptionDisposable">the subscription to trace out</param>
        /// <param name="observableKey">the key to use for this observable</param>
        /// <param name="message">the message</param>
        /// <param name="ex">and or an Exception</param>
        public static void TraceDisposable(this IDisposable subscriptionDisposable, string observableKey
            , string message, Exception ex = null)
        {
            // Wraps the fixed message so both overloads share one path.
            subscriptionDisposable.TraceDisposable(observableKey, () => message, ex);
        }

        /// <summary>
        /// Used to trace out in an editor friendly way
        /// </summary>
        /// <param name="subscriptionDisposable">the subscription to trace out</param>
        /// <param name="observableKey">the key to use for this observable</param>
        /// <param name="message">the message</param>
        /// <param name="ex">and or an Exception</param>
        public static void TraceDisposable(this IDisposable subscriptionDisposable, string observableKey
            , Func<string> message, Exception ex = null)
        {

                 // The message is built only inside a lazy func, so the listener decides whether
                 // formatting cost is paid.
                 if (ex != null)
                     // ReSharper disable once ImplicitlyCapturedClosure
                TraceManager.DefaultTracer.Error(ex, new TraceDetails(observableKey, Thread.CurrentThread.ToTraceString(), () => FormatWithHashCode(subscriptionDisposable, message())));
            else
                     // ReSharper disable once ImplicitlyCapturedClosure
                     TraceManager.DefaultTracer.Trace(new TraceDetails(observableKey, Thread.CurrentThread.ToTraceString(), () => FormatWithHashCode(subscriptionDisposable, message())));
        }


        /// <summary>
        /// Safely subscribes to an observable stream, will place a try/catch on the onNext call,
        /// and will rethrow the error back. it will also trace out all of the information as needed.
        /// and will also report action cost
        /// </summary>
        /// <typeparam name="T">type of values</typeparam>
        /// <param name="originalStream">the input stream</param>
        /// <param name="streamName">the name of the resulting stream</param>
        /// <param name="observer">the observer receiving the values, errors and completion</param>
        /// <param name="traceItems">do you want the default trace listner to print out the items or not</param>
        /// <param name="itemTraceSelectorFunc">with traceItems = true, you will call this function on the item to get the values to record</param>
        /// <returns>a IDisposable you've  </returns>
        public static IDisposable Subscribe<T>(this IObservable<T> originalStream, string streamName, IObserver<T> observer, bool traceItems = false,
            Func<T, string> itemTraceSelectorFunc = null)
        {
            // Forwards the observer's three callbacks to the main overload.
            return originalStream.Subscribe(streamName, observer.OnNext, observer.OnError, observer.OnCompleted,
                traceItems, itemTraceSelectorFunc);
        }

        /// <summary>
        /// Safely subscribes to an observable stream, will place a try/catch on the onNext call,
        /// and will rethrow the error back. it will also trace out all of the information as needed.
        /// and will also report action cost
        /// </summary>
        /// <typeparam name="T">type of values</typeparam>
        /// <param name="originalStream">the input stream</param>
        /// <param name="streamName">the name of the resulting stream</param>
        /// <param name="onNext">the onNextFunction</param>
        /// <param name="traceItems">do you want the default trace listner to print out the items or not</param>
        /// <param name="itemTraceSelectorFunc">with traceItems = true, you will call this function on the item to get the values to record</param>
        /// <returns>a IDisposable you've  </returns>
        public static IDisposable Subscribe<T>(this IObservable<T> originalStream, string streamName, Action<T> onNext, bool traceItems = false, Func<T, string> itemTraceSelectorFunc = null)
        {
            // Passing null here selects the overload with onCompleted, so no error handler is
            // attached.
            return originalStream.Subscribe(streamName, onNext, null, traceItems, itemTraceSelectorFunc);
        }

        /// <summary>
        /// Safely subscribes to an observable stream, will place a try/catch on the onNext call,
        /// and will rethrow the error back. it will also trace out all of the information as needed.
        /// will also report action cost
        /// </summary>
        /// <typeparam name="T">type of values</typeparam>
        /// <param name="originalStream">the input stream</param>
        /// <param name="streamName">the name of the resulting stream</param>
        /// <param name="onNext">the onNextFunction</param>
        /// <param name="onCompleted">an action on completion</param>
        /// <param name="traceItems">do you want the default trace listner to print out the items or not</param>
        /// <param name="itemTraceSelectorFunc">with traceItems = true, you will call this function on the item to get the values to record</param>
        /// <returns>a IDisposable you've  </returns>
        public static IDisposable Subscribe<T>(this IObservable<T> originalStream, string streamName, Action<T> onNext, Action onCompleted, bool traceItems = false, Func<T, string> itemTraceSelectorFunc = null)
        {
            // No error handler is supplied. The error is still traced.
            return originalStream.Subscribe(streamName, onNext, null, onCompleted, traceItems, itemTraceSelectorFunc);
        }

        /// <summary>
        /// Safely subscribes to an observable stream, will place a try/catch on the onNext call,
        /// and will rethrow the error back. it will also trace out all of the information as needed.
        /// will also report action cost
        /// </summary>
        /// <typeparam name="T">type of values</typeparam>
        /// <param name="originalStream">the input stream</param>
        /// <param name="streamName">the name of the resulting stream</param>
        /// <param name="onNext">the onNextFunction</param>
        /// <param name="onCompleted">an action on complete</param>
        /// <param name="onError">an action on when there's an error</param>
        /// <param name="traceItems">do you want the default trace listner to print out the items or not</param>
        /// <param name="itemTraceSelectorFunc">with traceItems = true, you will call this function on the item to get the values to record</param>
        /// <returns>a IDisposable you've  </returns>
        public static IDisposable Subscribe<T>(this IObservable<T> originalStream, string streamName, Action<T> onNext = null, Action<Exception> onError = null, Action onCompleted = null, bool traceItems = false, Func<T, string> itemTraceSelectorFunc = null)
        {
            // ReSharper disable once InconsistentNaming
            IDisposable streamSubscription = null;
            // The composite is what callers dispose. Disposing it stops the inner subscription and
            // traces completion with its cost.
            CompositeDisposable iDisposable = null;
            Contract.Requires(originalStream != null, "originalStream != null");
            // The closure reads streamSubscription when it runs, not when it is created. If the
            // composite is disposed before Subscribe returns, nothing is disposed there.
            iDisposable = new CompositeDisposable { Disposable.Create(() =>
            {
                if (streamSubscription != null)
                    streamSubscription.Dispose();
                // ReSharper disable once ImplicitlyCapturedClosure
                iDisposable.TraceOnCompleted(streamName);
            })};
            // Recorded before subscribing, so a stream that emits or completes synchronously is
            // timed too.
            iDisposable.TraceSubscription(streamName);
            // With traceItems and a null selector, each item is traced with its ToString.
            var stream = !traceItems ? originalStream : originalStream.TraceObservable(() => streamName, itemTraceSelectorFunc ?? (i => i.ToString()), iDisposable);
            // A null onNext becomes a no-op, so values are still consumed.
            streamSubscription = stream.Subscribe(onNext ?? (x => { }), ex =>
            {
                // The error is traced before the caller's handler runs, so the trace appears even
                // if the handler throws.
                iDisposable.TraceOnError(streamName, ex);
                if (onError != null) onError(ex);
            }, () =>
            {
                // The caller's handler runs before the completion trace.
                if (onCompleted != null) onCompleted();
                // Skips the completion trace when the subscription is already disposed. Disposal
                // traces completion itself.
                if (!iDisposable.IsDisposed)
                    iDisposable.TraceOnCompleted(streamName);
            });
            return iDisposable;
        }

        /// <summary>
        /// For example, hash 42 with "Subscribing" gives "HC:42 ==&gt; Subscribing". Invariant
        /// culture keeps the number format fixed.
        /// </summary>
        private static string FormatWithHashCode(object hashedObject, string message)
        {
            return string.Format("HC:{0} ==> {1}", hashedObject == null ? "NA" : hashedObject.GetHashCode().ToString(CultureInfo.InvariantCulture), message);
        }

        /// <summary>
        /// Message is used as a format string only when args are given, so braces in a plain
        /// message are safe.
        /// </summary>
        private static string FormatThreadMessage(string key, string message, params object[] args)
        {
            return string.Format("{0} ====> {1}", Thread.CurrentThread, args != null && args.Any() ? string.Format(message, args) : message);
        }
    }

}
