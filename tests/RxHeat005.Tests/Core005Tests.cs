/*
 * Checks that Or yields the first value from any of its sources that matches the predicate, and
 * that it runs the predicate on a given scheduler, passes errors on and unsubscribes from the
 * remaining sources when it ends. Further tests cover the ToString fallback of tracing Subscribe,
 * type inference in Tuple.New and the thread on which ThreadingSettings.TimeOutScheduler fires a
 * timeout.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using RxHeat.NetClassProxy;
using RxHeat.Tracing;
using Xunit;

namespace RxHeat.Tests
{
    /// <summary>
    /// Where 005 behaves otherwise than 001, and what only 005 holds.
    /// </summary>
    public class Core005Tests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        [Fact]
        public void Or_reads_every_value_on_the_given_scheduler()
        {
            var sources = new[] { Observable.Range(1, 4), Observable.Return(0) };
            var matchedOn = 0;

            using (var loop = new EventLoopScheduler())
            {
                // An EventLoopScheduler runs all of its work on one thread, so this id is the
                // thread the predicate must report.
                var loopThread = Observable.Start(() => Thread.CurrentThread.ManagedThreadId, loop).Wait();
                var found = sources.Or(x => { matchedOn = Thread.CurrentThread.ManagedThreadId; return x == 4; }, loop, -1)
                                   .Timeout(Wait).FirstAsync().Wait();

                Assert.Equal(4, found);
                Assert.Equal(loopThread, matchedOn);
            }
            // The overload without a scheduler must find the same value.
            Assert.Equal(4, sources.Or(x => x == 4, -1).Timeout(Wait).FirstAsync().Wait());
        }

        [Fact]
        public void Or_hands_on_an_error_and_ends_the_sources_when_it_ends()
        {
            var error = new InvalidOperationException("boom");
            var failing = new Subject<int>();
            var open = new Subject<int>();
            Exception handed = null;

            new[] { failing }.Or(x => true, -1).Subscribe(x => { }, ex => handed = ex);
            failing.OnError(error);
            Assert.Same(error, handed);

            // The Return(9) source matches, so Or ends while the open subject has neither emitted
            // nor completed.
            Assert.Equal(9, new[] { open, Observable.Return(9) }.Or(x => x == 9, -1).Timeout(Wait).Wait());
            // Having no observers left shows Or unsubscribed from the open subject when it ended.
            Assert.False(open.HasObservers);
        }

        [Fact]
        public void Subscribe_with_traced_items_and_no_selector_traces_each_item_with_its_ToString()
        {
            var recorder = TraceRecorder.AsDefault();

            // Item tracing is on but no selector is given, so each item is traced through its
            // ToString without raising errors.
            Observable.Range(1, 2).Subscribe("NoSelector", x => { }, ex => { }, () => { }, true);

            Assert.Empty(recorder.Errors);
            Assert.Single(recorder.With("NoSelector", "Int32 / 2"));
        }

        [Fact]
        public void Tuple_New_infers_its_types_from_the_values()
        {
            Tuple<int, string> pair = RxHeat.NetClassProxy.Tuple.New(1, "a");

            Assert.Equal(1, pair.Item1);
            Assert.Equal("a", pair.Item2);
        }

        [Fact]
        public void ThreadingSettings_TimeOutScheduler_times_out_off_the_caller_thread()
        {
            var caller = Thread.CurrentThread.ManagedThreadId;
            // Never emits nothing, so only the timeout run on TimeOutScheduler can end it. Catch
            // turns the TimeoutException into the id of the thread it arrived on, which must
            // differ from the caller's thread.
            var timedOutOn = Observable.Never<int>()
                                       .Timeout(TimeSpan.FromMilliseconds(50), ThreadingSettings.TimeOutScheduler)
                                       .Catch<int, TimeoutException>(ex => Observable.Return(Thread.CurrentThread.ManagedThreadId))
                                       .Timeout(Wait).Wait();

            Assert.NotEqual(caller, timedOutOn);
        }
    }
}
