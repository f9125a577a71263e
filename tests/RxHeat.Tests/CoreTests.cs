/*
 * Pins down RxHeat's core helpers by what they must do: CachedObservable's shared source
 * subscription, lifetime and build scheduler, and ForkJoinRx1's per-source results. It also covers
 * the disposable helpers, ToBehaivorSubject, ToReplayObservable, Or, the ForEach loops, and the
 * type and thread descriptions that serve as tracer keys. Subjects serve as sources because
 * HasObservers shows whether a helper has ended its subscription. Waits on another thread or on a
 * delay are bounded by Wait.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using RxHeat.Common;
using Xunit;

namespace RxHeat.Tests
{
    public class CoreTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        [Fact]
        public void CachedObservable_shares_one_source_subscription_and_Dispose_ends_it()
        {
            var built = 0;
            var source = new Subject<int>();
            // The factory counts its calls, so built shows how many times the cache built its
            // source.
            var cached = new CachedObservable<int>(() => { built++; return source; }, TimeSpan.FromMinutes(5));
            var first = new List<int>();
            var second = new List<int>();

            // Sent before anyone subscribes, yet the test requires it to reach the first
            // subscriber, while the second subscriber, joining later, gets only 3.
            source.OnNext(1);
            cached.Subscribe(first.Add);
            source.OnNext(2);
            cached.Subscribe(second.Add);
            source.OnNext(3);

            Assert.Equal(1, built);
            Assert.Equal(new[] { 1, 2, 3 }, first);
            Assert.Equal(new[] { 3 }, second);
            cached.Dispose();
            // Dispose must end the cache's own source subscription even though neither subscriber
            // disposed.
            Assert.False(source.HasObservers);
        }

        [Fact]
        public void CachedObservable_rebuilds_the_cache_for_a_subscription_after_its_lifetime()
        {
            var built = 0;
            // Each build emits the next count and then never ends; the cache lifetime is one
            // second.
            using (var cached = new CachedObservable<int>(() => Observable.Never<int>().StartWith(++built), TimeSpan.FromSeconds(1)))
            {
                Assert.Equal(1, cached.FirstAsync().Timeout(Wait).Wait());
                // Within the lifetime the second subscription reuses the first build, so it still
                // sees 1.
                Assert.Equal(1, cached.FirstAsync().Timeout(Wait).Wait());
                // Past the one-second lifetime, the next subscription triggers a new build, which
                // emits 2.
                Thread.Sleep(1100);
                Assert.Equal(2, cached.FirstAsync().Timeout(Wait).Wait());
            }
        }

        [Fact]
        public void CachedObservable_builds_the_source_on_the_scheduler()
        {
            using (var loop = new EventLoopScheduler())
            using (var cached = new CachedObservable<int>(() => Observable.Return(Thread.CurrentThread.ManagedThreadId),
                                                          TimeSpan.FromMinutes(5), loop))
            {
                var builtOn = cached.FirstAsync().Timeout(Wait).Wait();
                // The source reports the thread it was built on, which differs from the test
                // thread only when the factory runs on loop.
                Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, builtOn);
            }
        }

        [Fact]
        public void ForkJoinRx1_gives_each_source_its_last_value_or_error_in_order()
        {
            var error = new InvalidOperationException("boom");
            // Four sources with four different endings: several values, an error, a late value and
            // no value.
            var results = Threading.ObservableExtensions.ForkJoinRx1("join",
                                                                      Observable.Range(5, 3),
                                                                      Observable.Throw<int>(error),
                                                                      Observable.Return(1).Delay(TimeSpan.FromMilliseconds(50)),
                                                                      Observable.Empty<int>())
                                   .Timeout(Wait).ToList().Wait();

            // One array is emitted once every source has ended, with one slot per source in
            // argument order.
            var joined = Assert.Single(results);
            // Range(5, 3) yields 5, 6 and 7, and only the last is kept.
            Assert.Equal(7, joined[0].Result);
            Assert.True(joined[1].IsFaulted);
            Assert.Same(error, joined[1].ErrorException);
            Assert.False(joined[2].IsFaulted);
            Assert.Equal(1, joined[2].Result);
            // An empty source leaves its slot null rather than a result holding a default value.
            Assert.Null(joined[3]);
        }

        [Fact]
        public void TrackDisposable_and_SwitchAndDispose_hand_back_what_they_take()
        {
            var composite = new CompositeDisposable();
            var tracked = new BooleanDisposable();
            // TrackDisposable adds the instance to the composite and returns that same instance,
            // so disposing the composite disposes it.
            Assert.Same(tracked, tracked.TrackDisposable(composite));
            composite.Dispose();
            Assert.True(tracked.IsDisposed);

            var serial = new SerialDisposable();
            var old = new BooleanDisposable();
            var next = new BooleanDisposable();
            serial.SwitchAndDispose(old);
            // SwitchAndDispose puts the new disposable into the serial one, disposes the previous
            // one and returns the new one.
            Assert.Same(next, serial.SwitchAndDispose(next));
            Assert.True(old.IsDisposed);
            Assert.False(next.IsDisposed);
        }

        [Fact]
        public void DeepDispose_disposes_the_elements_and_the_collection_only_when_asked()
        {
            var inList = new BooleanDisposable();
            var list = new List<BooleanDisposable> { inList };
            // For a list, the elements are disposed and then the list is emptied.
            list.DeepDispose();
            Assert.True(inList.IsDisposed);
            Assert.Empty(list);

            var inComposite = new BooleanDisposable();
            var composite = new CompositeDisposable(inComposite);
            // Passing true also disposes the collection itself, here the composite.
            composite.DeepDispose(true);
            Assert.True(inComposite.IsDisposed);
            Assert.True(composite.IsDisposed);

            var sequence = new DisposableSequence();
            // Passing false disposes only the element; the later call with true disposes the
            // element again and then the sequence.
            sequence.DeepDispose(false);
            Assert.True(sequence.Element.IsDisposed);
            Assert.False(sequence.IsDisposed);
            sequence.DeepDispose(true);
            Assert.True(sequence.IsDisposed);
        }

        [Fact]
        public void ToBehaivorSubject_starts_with_the_initial_value_then_follows_the_source()
        {
            var source = new Subject<int>();
            var withInitial = new List<int>();
            var withDefault = new List<int>();
            // An initial value is emitted at once; without one, default(int), which is 0, is
            // emitted.
            source.ToBehaivorSubject(7).Subscribe(withInitial.Add);
            new Subject<int>().ToBehaivorSubject().Subscribe(withDefault.Add);

            source.OnNext(8);

            Assert.Equal(new[] { 7, 8 }, withInitial);
            Assert.Equal(new[] { 0 }, withDefault);
        }

        [Fact]
        public void ToBehaivorSubject_keeps_serving_the_others_when_one_subscriber_leaves()
        {
            var source = new Subject<int>();
            var shared = source.ToBehaivorSubject(0);
            var second = new List<int>();
            var first = shared.Subscribe(x => { });
            var last = shared.Subscribe(second.Add);

            // One subscriber leaving must not cut the source off from the other.
            first.Dispose();
            source.OnNext(1);
            Assert.Equal(new[] { 0, 1 }, second);
            last.Dispose();
            // Once the last subscriber leaves, the source subscription ends, yet the latest value,
            // 1, is still given to a new subscriber.
            Assert.False(source.HasObservers);
            Assert.Equal(1, shared.FirstAsync().Wait());
        }

        [Fact]
        public void ToReplayObservable_subscribes_at_once_replays_and_hands_on_its_teardown()
        {
            var source = new Subject<int>();
            var serial = new SerialDisposable();
            var replayed = source.ToReplayObservable(serial);
            // Sent before any subscriber, but ToReplayObservable has already subscribed, so the
            // value is replayed.
            source.OnNext(1);
            Assert.Equal(new[] { 1 }, replayed.Take(1).ToList().Wait());
            // Replacing the serial disposable's content disposes the teardown that
            // ToReplayObservable put there, which ends the source subscription.
            serial.Disposable = Disposable.Empty;
            Assert.False(source.HasObservers);

            IDisposable teardown;
            var other = new Subject<int>();
            // This overload hands the teardown out directly instead of placing it in a
            // SerialDisposable.
            var replayedOther = other.ToReplayObservable(out teardown);
            other.OnNext(2);
            Assert.Equal(2, replayedOther.FirstAsync().Wait());
            teardown.Dispose();
            Assert.False(other.HasObservers);
        }

        [Fact]
        public void GetMemberName_names_a_member_access_only()
        {
            var list = new List<int>();
            // Only a lambda whose body is a bare member access yields a name; any other body, or
            // null, gives an empty string.
            Assert.Equal("Count", ObservableExtensions.GetMemberName(() => list.Count));
            Assert.Equal(string.Empty, ObservableExtensions.GetMemberName(() => list.Count + 1));
            Assert.Equal(string.Empty, ObservableExtensions.GetMemberName<int>(null));
        }

        [Fact]
        public void Or_gives_the_first_match_else_the_fault_value()
        {
            var sources = new[] { Observable.Return(1), Observable.Return(5), Observable.Return(9) };
            var manyThenMatch = new[] { Observable.Range(1, 3, Scheduler.Immediate), Observable.Return(9) };

            // With sources 1, 5 and 9 and the test x > 3, the first match is 5; with no match, the
            // fault value -1 follows.
            Assert.Equal(5, sources.Or(x => x > 3, -1).Timeout(Wait).FirstAsync().Wait());
            Assert.Equal(-1, sources.Or(x => x > 10, -1).Timeout(Wait).FirstAsync().Wait());
            // The first source emits 1, 2 and 3 without a match, so the answer comes from the
            // second source's 9.
            Assert.Equal(9, manyThenMatch.Or(x => x > 5, -1).Timeout(Wait).FirstAsync().Wait());
            using (var loop = new EventLoopScheduler())
            {
                Assert.Equal(9, sources.Or(x => x > 6, loop, -1).Timeout(Wait).FirstAsync().Wait());
                Assert.Equal(-1, sources.Or(x => x > 10, loop, -1).Timeout(Wait).FirstAsync().Wait());
            }
        }

        [Fact]
        public void ForEach_runs_the_action_on_each_element_and_checks_it()
        {
            var seen = new List<int>();
            new[] { 1, 2 }.ForEach<int>(seen.Add);
            ((IEnumerable)new ArrayList { 3 }).ForEach<int>(seen.Add);
            Assert.Equal(new[] { 1, 2, 3 }, seen);

            // Both overloads check the action and report actionOnEachElement as the parameter
            // name.
            Assert.Equal("actionOnEachElement",
                         Assert.Throws<ArgumentNullException>(() => new[] { 1 }.ForEach<int>(null)).ParamName);
            Assert.Equal("actionOnEachElement",
                         Assert.Throws<ArgumentNullException>(() => new ArrayList().ForEach<int>(null)).ParamName);
            Assert.Throws<InvalidCastException>(() => new ArrayList { "a" }.ForEach<int>(seen.Add));
        }

        [Fact]
        public void ForEachI_passes_the_index_and_the_element()
        {
            var list = new List<string> { "a", "b" };
            var indexes = new List<int>();
            var pairs = new List<string>();
            // One overload passes only the index, the other passes the index and the element.
            list.ForEachI(indexes.Add);
            list.ForEachI((i, s) => pairs.Add(i + s));

            Assert.Equal(new[] { 0, 1 }, indexes);
            Assert.Equal(new[] { "0a", "1b" }, pairs);
            Assert.Throws<ArgumentNullException>(() => list.ForEachI((Action<int>)null));
            Assert.Throws<ArgumentNullException>(() => list.ForEachI((Action<int, string>)null));
        }

        [Fact]
        public void SystemExtensions_describe_types_threads_and_hierarchies()
        {
            // Generic types keep the backtick arity and list their arguments in angle brackets,
            // comma-separated without spaces, recursively; other types give their bare name.
            Assert.Equal("List`1<Dictionary`2<Int32,String>>", typeof(List<Dictionary<int, string>>).DescribeType());
            Assert.Equal("Int32", typeof(int).DescribeType());

            var thread = Thread.CurrentThread;
            // With a key, the text is the key, a space, then the thread id and name in
            // parentheses; without a key, it starts at the parenthesis.
            Assert.Equal(string.Format("key (Thread {0} / {1})", thread.ManagedThreadId, thread.Name).Trim(), thread.ToTraceString("key"));
            Assert.StartsWith("(Thread " + thread.ManagedThreadId + " /", thread.ToTraceString());

            // The hierarchy lists the type itself first, then each base type up to object.
            Assert.Equal(new[] { typeof(ArgumentNullException), typeof(ArgumentException), typeof(SystemException), typeof(Exception), typeof(object) },
                         typeof(ArgumentNullException).GetInheritancHierarchy());
        }

        /// <summary>
        /// A sequence that is disposable but no collection, for the IEnumerable overload of DeepDispose.
        /// </summary>
        private sealed class DisposableSequence : IEnumerable<BooleanDisposable>, IDisposable
        {
            public readonly BooleanDisposable Element = new BooleanDisposable();

            public bool IsDisposed { get; private set; }

            public void Dispose()
            {
                // Only marks disposal, leaving the element as it is, so the test can tell the two
                // apart.
                IsDisposed = true;
            }

            public IEnumerator<BooleanDisposable> GetEnumerator()
            {
                yield return Element;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
