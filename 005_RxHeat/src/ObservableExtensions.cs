/*
 * Provides Rx helpers for collecting and tearing down subscriptions, for turning a source into a
 * shared behavior or replay stream, for reading a member name from an expression, and for an "or"
 * over several sources. The replay helpers subscribe at call time and hand back a teardown that
 * disposes both the source subscription and the subject. One overload stores that teardown in a
 * SerialDisposable, so each new call tears down the previous stream. Or merges its sources and
 * ends at the first value that matches the predicate.
 */
namespace RxHeat
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reactive.Concurrency;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using RxHeat.Common;

    public static class ObservableExtensions
    {
        /// <summary>
        /// Returns the same subscription it was given, so adding it to the collection can be
        /// chained onto a Subscribe call.
        /// </summary>
        public static IDisposable TrackDisposable<T>(this IDisposable observableSubscription, T disposableCollection)
            where T : IDisposable, ICollection<IDisposable>
        {
            disposableCollection.Add(observableSubscription);
            return observableSubscription;
        }

        /// <summary>
        /// Assigning the new disposable makes the SerialDisposable dispose the one it held before.
        /// </summary>
        public static IDisposable SwitchAndDispose(this SerialDisposable serialDisposable, IDisposable oDisposable)
        {
            serialDisposable.Disposable = oDisposable;
            return oDisposable;
        }

        public static void DeepDispose<T>(this IEnumerable<T> disposableCollection, bool disposeOfSelf)
            where T : IDisposable
        {
            // Unlike the ICollection overload, this one does not clear the sequence, so calling it
            // twice disposes the same items twice.
            disposableCollection.ForEach(x => x.Dispose());
            if (disposeOfSelf)
            {
                var d = disposableCollection as IDisposable;
                if (d != null)
                    d.Dispose();
            }
        }

        public static void DeepDispose<T>(this ICollection<T> disposableCollection, bool disposeOfSelf = false)
            where T : IDisposable
        {
            // A null collection is ignored. Clearing after disposal keeps a later call from
            // disposing the same items again.
            if (disposableCollection != null)
            {
                disposableCollection.ForEach(x => x.Dispose());
                disposableCollection.Clear();
                if (disposeOfSelf)
                {
                    // The collection is disposed only when it is itself IDisposable, as a
                    // CompositeDisposable is.
                    var d = disposableCollection as IDisposable;
                    if (d != null)
                        d.Dispose();
                }
            }
        }

        public static IObservable<T> ToBehaivorSubject<T>(this IObservable<T> source)
        {
            // The initial value is default(T), for example 0 for int or null for a reference type.
            return source.ToBehaivorSubject(default(T));
        }

        /// <summary>
        /// Each subscription subscribes the source again into the one shared BehaviorSubject, and
        /// its Finally disposes only that source subscription, leaving the subject to the others.
        /// </summary>
        public static IObservable<T> ToBehaivorSubject<T>(this IObservable<T> source, T initialValue)
        {
            // One subject is created per call and shared by every subscriber, so a subscriber
            // arriving later first sees the latest value rather than the initial one.
            var proxy = new BehaviorSubject<T>(initialValue);
            return Observable
                .Defer(() =>
                    {
                        var sourceDisposable = source.Subscribe(proxy.OnNext, proxy.OnError, proxy.OnCompleted);
                        return proxy.Finally(sourceDisposable.Dispose);
                    });
                
        }

        /// <summary>
        /// Subscribes the source at call time, so values are captured before anyone subscribes and
        /// are replayed to each later subscriber.
        /// </summary>
        public static IObservable<T> ToReplayObservable<T>(this IObservable<T> source, SerialDisposable serialDisposable)
        {
            var ret = new ReplaySubject<T>();
            IDisposable subsciptionDisposable = null;
            var allDisposable = Disposable.Create(() =>
            {
                // The null check covers a teardown that runs before the source subscription is
                // assigned further down.
                if (subsciptionDisposable != null) subsciptionDisposable.Dispose();
                ret.Dispose();
            });

            // Assigning here disposes the replay stream that the same SerialDisposable held
            // before.
            serialDisposable.Disposable = allDisposable;

            subsciptionDisposable = source.Subscribe(ret);
            return ret.AsObservable();
        }

        /// <summary>
        /// The caller owns allDisposable and must dispose it to end both the source subscription
        /// and the subject.
        /// </summary>
        public static IObservable<T> ToReplayObservable<T>(this IObservable<T> source, out IDisposable allDisposable)
        {
            var ret = new ReplaySubject<T>();
            IDisposable subsciptionDisposable = null;
            allDisposable = Disposable.Create(() =>
                {
                    if (subsciptionDisposable != null) subsciptionDisposable.Dispose();
                    ret.Dispose();
                });

            subsciptionDisposable = source.Subscribe(ret);
            return ret.AsObservable();
        }

        /// <summary>
        /// Returns the member name for an expression such as () =&gt; Name, and an empty string for
        /// a null expression or a body that is not a plain member access, such as a method call.
        /// </summary>
        public static string GetMemberName<TMember>(Expression<Func<TMember>> propertyExpression)
        {
            if (propertyExpression != null)
            {
                var memberExpression = propertyExpression.Body as MemberExpression;
                if (memberExpression != null)
                {
                    return memberExpression.Member.Name;
                }
            }

            return string.Empty;
        }

        public static IObservable<T> Or<T>(this IObservable<T>[] source, Func<T, bool> predicate, T faultValue = default(T))
        {
            return source.Or(predicate, null, faultValue);
        }

        /// <summary>
        /// For sources that yield 1, 4 and 7 with predicate x &gt; 3, it emits 4 and completes. If
        /// nothing matches by the time every source completes, it emits faultValue and completes.
        /// Any source error is passed through.
        /// </summary>
        public static IObservable<T> Or<T>(this IObservable<T>[] source, Func<T, bool> predicate, IScheduler scheduler, T faultValue = default(T))
        {
            return Observable.Defer(() => Observable.Create<T>(observer =>
            {
                // The flag is created inside Create, so each subscription tracks its own match.
                var atLeastOneWasTrue = false;
                // When a scheduler is given, the sources subscribe on it.
                return source.Select(x => scheduler != null ? x.SubscribeOn(scheduler) : x)
                    .Merge()
                    .Subscribe(
                        x =>
                        {
                            if (predicate(x))
                            {
                                observer.OnNext(x);
                                atLeastOneWasTrue = true;
                                // Completing the observer ends the Create subscription, which also
                                // drops the merged subscription to the remaining sources.
                                observer.OnCompleted();
                            }
                        },
                        observer.OnError,
                        () =>
                        {
                            if (!atLeastOneWasTrue)
                                observer.OnNext(faultValue);
                            Console.WriteLine("Failed to Find any OR value, OnCompleted");
                            observer.OnCompleted();
                        });
            }));
        }

      
    }
}
