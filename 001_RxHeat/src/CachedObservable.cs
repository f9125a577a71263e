/*
 * Shares one cached source among all subscribers and rebuilds that source once it is older than a
 * given lifespan. Each new connection of the published, ref-counted stream calls GetObservable,
 * which under a reader-writer lock returns the cached observable if it is still fresh, or else
 * builds and stores a new one around the deferred factory. Subscriptions to the wrapped source are
 * tracked into one composite that Dispose releases.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using RxHeat.Common;
using RxHeat.Tracing;

namespace RxHeat
{
    public sealed class CachedObservable<T> : IDisposable, IObservable<T>
    {
        /// <summary>
        /// Age limit checked against the creation time in _cachedSubscription. For example, with
        /// five minutes, a connection four minutes after a build reuses it, and one six minutes
        /// after rebuilds it.
        /// </summary>
        private readonly TimeSpan
            _cachedObservableLifeSpan;

        private readonly ReaderWriterLockSlim
            _rwLock =
                new ReaderWriterLockSlim(
                    LockRecursionPolicy.NoRecursion);

        private readonly SerialDisposable
            _serialDisposable =
                new SerialDisposable();

        private readonly IObservable<T>
            _wrappedObservable;

        private readonly IObservable<T>
            _instanceOfThrottledObservable;

        private readonly IScheduler
            _scheduler;

        private readonly CompositeDisposable
            _throttlingDisposable =
                new CompositeDisposable();

        private readonly string
            _tracerKey;

        private Tuple<IObservable<T>, DateTime>
            _cachedSubscription;

        public CachedObservable(Func<IObservable<T>> wrappedObservable,
                                TimeSpan cachedObservableLifeSpan)
            : this(wrappedObservable, cachedObservableLifeSpan, null)
        {
        }

        /// <summary>
        /// Observable.Defer makes the factory run once per subscription to the wrapped source, not
        /// once here.
        /// </summary>
        public CachedObservable(Func<IObservable<T>> wrappedObservable,
                                TimeSpan cachedObservableLifeSpan,
                                IScheduler scheduler)
            : this(Observable.Defer(wrappedObservable), scheduler,
                   cachedObservableLifeSpan)
        {
        }

        private CachedObservable(IObservable<T> wrappedObservable,
                                 IScheduler scheduler,
                                 TimeSpan cachedObservableLifeSpan)
        {
            _tracerKey = GetType().DescribeType() + "." + GetHashCode();
            _wrappedObservable = wrappedObservable;
            _scheduler = scheduler;
            _serialDisposable.TrackDisposable(_throttlingDisposable);
            _cachedObservableLifeSpan = cachedObservableLifeSpan;
            // The cache is built here at once, and GetObservable runs again on each new
            // connection, so a cache past its lifetime is rebuilt.
            GetObservable(_cachedObservableLifeSpan);
            // Publish with RefCount lets concurrent subscribers share one connection; the
            // connection ends when the last one unsubscribes, and the next subscriber starts a new
            // one that checks the cache again.
            _instanceOfThrottledObservable =
                Observable.Publish(Observable.Defer(() => GetObservable(_cachedObservableLifeSpan)))
                          .RefCount();
        }

        public void Dispose()
        {
            // The IsDisposed check makes a second Dispose call do nothing.
            if (!_throttlingDisposable.IsDisposed)
                _throttlingDisposable.Dispose();
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            return _instanceOfThrottledObservable.Subscribe(observer);
        }

        private IObservable<T> GetObservable(TimeSpan maximumAliveTimeSpan)
        {
            // Only one thread may hold the upgradeable lock at a time, so the freshness check and
            // the replacement cannot interleave between threads.
            _rwLock.EnterUpgradeableReadLock();
            try
            {
                // A null cache, a null observable or an expired timestamp all lead to a rebuild.
                if (_cachedSubscription != null
                    && _cachedSubscription.Item1 != null
                    && DateTime.Now - _cachedSubscription.Item2 <
                    maximumAliveTimeSpan)
                {
                    return _cachedSubscription.Item1;
                }
                _rwLock.EnterWriteLock();
                try
                {
                    // Without a scheduler the wrapped source is subscribed on the subscribing
                    // thread; with one, SubscribeOn moves the subscription onto it.
                    _cachedSubscription =
                        new Tuple<IObservable<T>, DateTime>(
                            Observable.Create<T>(observer =>
                                                 (null == _scheduler
                                                     ? _wrappedObservable
                                                     : _wrappedObservable.SubscribeOn(_scheduler))
                                                                       .Subscribe(_tracerKey, observer)
                                                                       .TrackDisposable(_throttlingDisposable)
                                      ).ToReplayObservable(_serialDisposable), DateTime.Now);
                    // Writes a trace entry under this instance's key each time a new cached source
                    // is built.
                    Tracing.ObservableExtensions.TraceDisposable(null, _tracerKey, "New Cashed Subscription", null);
                }
                finally
                {
                    _rwLock.ExitWriteLock();
                }
                // Read after the write lock is released, still under the upgradeable lock, so no
                // other thread can replace the value in between.
                return _cachedSubscription.Item1;
            }
            finally
            {
                _rwLock.ExitUpgradeableReadLock();
            }
        }
    }
}
