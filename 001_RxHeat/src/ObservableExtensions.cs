/*
 * Rx helpers for subscription lifetimes and for sharing or combining streams. The disposal helpers
 * add a subscription to a collection, swap it into a SerialDisposable, or dispose every element of
 * a collection. ToBehaivorSubject and ToReplayObservable feed a source into a subject created once
 * per call, so every subscriber reads from that one subject; ToReplayObservable subscribes to the
 * source at once and hands its teardown to the caller. Or reads the first value of each stream in
 * an array and emits the first one that passes a predicate, or else a fallback value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using RxHeat.Common;

namespace RxHeat
{
    public static class ObservableExtensions
    {
        /// <summary>
        /// Returns the same subscription it adds, so the call can end a Subscribe chain; a
        /// CompositeDisposable meets both constraints.
        /// </summary>
        public static IDisposable TrackDisposable<T>(this IDisposable observableSubscription, T disposableCollection)
            where T : IDisposable, ICollection<IDisposable>
        {
            disposableCollection.Add(observableSubscription);
            return observableSubscription;
        }

        /// <summary>
        /// Setting Disposable disposes whatever the SerialDisposable held before, so only the
        /// newest subscription stays alive; the new one is returned for chaining.
        /// </summary>
        public static IDisposable SwitchAndDispose(this SerialDisposable serialDisposable, IDisposable oDisposable)
        {
            serialDisposable.Disposable = oDisposable;
            return oDisposable;
        }

        /// <summary>
        /// Disposes each element but leaves them in the collection; the collection itself is
        /// disposed only when asked and only when it implements IDisposable.
        /// </summary>
        public static void DeepDispose<T>(this IEnumerable<T> disposableCollection, bool disposeOfSelf)
            where T : IDisposable
        {
            disposableCollection.ForEach(x => x.Dispose());

            if (disposeOfSelf && disposableCollection is IDisposable)
                ((IDisposable) disposableCollection).Dispose();
        }

        /// <summary>
        /// For an ICollection this overload is the more specific match; it tolerates null and
        /// clears the collection after disposing its elements, so the disposed items are no longer
        /// held.
        /// </summary>
        public static void DeepDispose<T>(this ICollection<T> disposableCollection, bool disposeOfSelf = false)
            where T : IDisposable
        {
            if (disposableCollection != null)
            {
                disposableCollection.ForEach(x => x.Dispose());

                disposableCollection.Clear();

                if (disposeOfSelf && disposableCollection is IDisposable)
                    ((IDisposable) disposableCollection).Dispose();
            }
        }

        /// <summary>
        /// Subscribers start with default(T), e.g. 0 for int, until the source pushes a value.
        /// </summary>
        public static IObservable<T> ToBehaivorSubject<T>(this IObservable<T> source)
        {
            return ToBehaivorSubject(source, default(T));
        }

        public static IObservable<T> ToBehaivorSubject<T>(this IObservable<T> source, T initialValue)
        {
            // Each subscriber's Finally disposes its own source subscription and leaves the shared
            // subject to the other subscribers.
            var proxy = new BehaviorSubject<T>(initialValue);
            // Defer runs once per subscriber, so each subscription subscribes to the source again,
            // and all of them push into the one proxy created above.
            return Observable.Defer(() =>
                {
                    // The source is subscribed before the proxy, so values it emits synchronously
                    // collapse to the latest: a source emitting 1, 2, 3 at once gives the new
                    // subscriber only 3, and one that also completes gives it only OnCompleted.
                    var sourceDisposable = source.Subscribe(proxy.OnNext, proxy.OnError, proxy.OnCompleted);
                    return proxy.Finally(sourceDisposable.Dispose);
                });
        }

        /// <summary>
        /// Subscribes to the source immediately and buffers every value in an unbounded
        /// ReplaySubject, so late subscribers receive the whole history.
        /// </summary>
        public static IObservable<T> ToReplayObservable<T>(this IObservable<T> source, SerialDisposable serialDisposable)
        {
            var ret = new ReplaySubject<T>();

            IDisposable subsciptionDisposable = null;

            // The teardown ends the source subscription before disposing the subject; the null
            // check covers a teardown that runs before the subscription is stored.
            var disposable = Disposable.Create(() =>
                {
                    if (subsciptionDisposable != null)
                        subsciptionDisposable.Dispose();

                    ret.Dispose();
                });

            // Assigned before subscribing, so whatever the SerialDisposable held before, such as
            // an earlier replay, is disposed first.
            serialDisposable.Disposable = disposable;

            subsciptionDisposable = source.Subscribe(ret);

            // AsObservable hides the subject, so callers cannot push values into it.
            return ret.AsObservable();
        }

        /// <summary>
        /// Works like the overload above, but the caller receives the teardown through the out
        /// parameter and owns its disposal.
        /// </summary>
        public static IObservable<T> ToReplayObservable<T>(this IObservable<T> source, out IDisposable allDisposable)
        {
            var ret = new ReplaySubject<T>();

            IDisposable subsciptionDisposable = null;

            allDisposable = Disposable.Create(() =>
            {
                if (subsciptionDisposable != null)
                    subsciptionDisposable.Dispose();

                ret.Dispose();
            });

            subsciptionDisposable = source.Subscribe(ret);

            return ret.AsObservable();
        }

        /// <summary>
        /// For a lambda such as () =&gt; order.Total this returns "Total"; a null expression, or a
        /// body that is not a member access such as a method call, gives an empty string.
        /// </summary>
        public static string GetMemberName<TMember>(Expression<Func<TMember>> propertyExpression)
        {
            if (propertyExpression != null)
            {
                var memberExpression = propertyExpression.Body as MemberExpression;
                if (memberExpression != null)
                    return memberExpression.Member.Name;
            }

            return string.Empty;
        }

        public static IObservable<T> Or<T>(this IObservable<T>[] source, Func<T, bool> predicate, T faultValue = default(T))
        {
            // Passes no scheduler, so the streams are subscribed without SubscribeOn.
            return source.Or(predicate, null, faultValue);
        }

        public static IObservable<T> Or<T>(this IObservable<T>[] source,
                                           Func<T, bool> predicate,
                                           IScheduler scheduler,
                                           T faultValue = default(T))
        {
            // Defer and Create give each subscriber its own state, including the atLeastOneWasTrue
            // flag.
            return Observable.Defer(() => Observable.Create<T>(observer =>
                {
                    // The id is the current millisecond, 0 to 999, and appears only in the console
                    // line next to the thread id.
                    var id = "X-" + DateTime.Now.Millisecond;
                    Console.WriteLine(" -- {0} Thread ::: {1}", id, System.Threading.Thread.CurrentThread.ManagedThreadId);
                    var atLeastOneWasTrue = false;
                    // Take(1) reads one value from each stream; an empty array completes at once.
                    return Observable.Merge(source.Select(x =>
                        (scheduler != null ? x.SubscribeOn(scheduler) : x).Take(1)))
                        .Subscribe(x =>
                        {
                            // The first value that passes the predicate is emitted and completes
                            // the output; with predicate x > 5 and first values arriving as 3, 8,
                            // 1, the result is 8.
                            if (predicate(x))
                            {
                                observer.OnNext(x);
                                atLeastOneWasTrue = true;
                                observer.OnCompleted();
                            }
                        }, observer.OnError, () => 
                        {
                            // Reached once every stream has given its first value or completed
                            // empty without a match; faultValue, which is default(T) unless given,
                            // is emitted before completing.
                            if (!atLeastOneWasTrue)
                                observer.OnNext(faultValue);

                            Console.WriteLine("Failed to Find any OR value, OnCompleted");
                            observer.OnCompleted();
                         });
                }));
        }
    }
}
