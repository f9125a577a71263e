/*
 * Shares one cached, replaying subscription to a wrapped observable among subscribers and rebuilds
 * it once it is older than a set life span. Each rebuild runs through GetObservable under a
 * reader-writer lock. It subscribes the wrapped source right away into a replay stream, and
 * ToReplayObservable hands that stream's teardown to the serial disposable, so building a new
 * stream tears down the previous one. Subscribers reach the cache only through a published,
 * ref-counted deferral, so the cache age is checked when a shared connection starts, not for each
 * subscriber. Dispose tears down the composite, which owns the serial disposable and every source
 * subscription.
 */
namespace RxHeat
{
    using RxHeat.Common;
    using RxHeat.NetClassProxy;
    using RxHeat.Tracing;
    using System;
    using System.Reactive.Concurrency;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Threading;

    public sealed class CachedObservable<T> : IDisposable, IObservable<T>
    {
        private readonly TimeSpan _cachedObservableLifeSpan;
        private readonly ReaderWriterLockSlim _rwLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        private readonly SerialDisposable _serialDisposable = new SerialDisposable();
        private readonly CompositeDisposable _throttlingDisposable = new CompositeDisposable();
        private readonly IObservable<T> _instanceOfThrottledObservable;
        private readonly IScheduler _scheduler;
        private readonly IObservable<T> _wrappedObservable;
        private readonly string _tracerKey;
        private Tuple<IObservable<T>, DateTime> _cachedSubscription;

        public CachedObservable(Func<IObservable<T>> wrappedObservable, TimeSpan cachedObservableLifeSpan)
            : this(wrappedObservable, cachedObservableLifeSpan, null)
        {

        }

        public CachedObservable(
            Func<IObservable<T>> wrappedObservable,
            TimeSpan cachedObservableLifeSpan,
            IScheduler scheduler)
            : this(Observable.Defer(wrappedObservable), scheduler, cachedObservableLifeSpan)
        {

        }

        private CachedObservable(IObservable<T> wrappedObservable, IScheduler scheduler, TimeSpan cachedObservableLifeSpan)
        {
            // The key combines the described type name with the hash code, for example
            // "CachedObservable`1<Int32>.12345" for an int stream.
            _tracerKey = GetType().DescribeType() + "." + GetHashCode();
            _wrappedObservable = wrappedObservable;
            _scheduler = scheduler;
            // The serial disposable is added to the composite, so disposing the composite also
            // disposes the current replay stream and its source subscription.
            _serialDisposable.TrackDisposable(_throttlingDisposable);
            _cachedObservableLifeSpan = cachedObservableLifeSpan;

            // The cached stream is built at construction, and GetObservable runs again on each new
            // connection, so an expired cache is rebuilt; RefCount shares it and drops the shared
            // connection when the last subscriber leaves.
            GetObservable(_cachedObservableLifeSpan);
            _instanceOfThrottledObservable = Observable.Defer(() => GetObservable(_cachedObservableLifeSpan)).Publish().RefCount();
        }
        
        public void Dispose()
        {
            if (!_throttlingDisposable.IsDisposed)
                _throttlingDisposable.Dispose();
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            // The first subscriber of a connection receives the replayed values. Later subscribers
            // joining that same connection get only the values published after they join.
            return _instanceOfThrottledObservable.Subscribe(observer);
        }
        private IObservable<T> GetObservable(TimeSpan maximumAliveTimeSpan)
        {
            // Only one thread at a time can hold the upgradeable lock, so two callers that both
            // see an expired cache cannot both rebuild it.
            _rwLock.EnterUpgradeableReadLock();
            try
            {
                // With a life span of 5 minutes, a cache created at time t is reused until t+5min
                // and rebuilt from then on, because the test is >=. With a zero life span, every
                // call rebuilds.
                if (_cachedSubscription == null ||
                    _cachedSubscription.Item1 == null ||
                    (DateTime.Now - _cachedSubscription.Item2) >= maximumAliveTimeSpan)
                {
                    _rwLock.EnterWriteLock();
                    try
                    {
                        // Without a scheduler, the wrapped observable is subscribed inside the
                        // write lock. With one, SubscribeOn moves that subscription onto the
                        // scheduler.
                        _cachedSubscription = new Tuple<IObservable<T>, DateTime>(
                            Observable
                                .Create<T>(
                                    (observer) =>
                                    _scheduler == null ?
                                        _wrappedObservable.Subscribe(_tracerKey, observer).TrackDisposable(_throttlingDisposable) :
                                        _wrappedObservable.SubscribeOn(_scheduler).Subscribe(_tracerKey, observer).TrackDisposable(_throttlingDisposable))
                                .ToReplayObservable(_serialDisposable),
                                DateTime.Now);

                        Tracing.ObservableExtensions.TraceDisposable(null, _tracerKey, "New Cashed Subscription");
                    }

                    finally
                    {
                        _rwLock.ExitWriteLock();
                    }
                }

                return _cachedSubscription.Item1;
            }
            finally
            {
                _rwLock.ExitUpgradeableReadLock();
            }
        }
    }
}
