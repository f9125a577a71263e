using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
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
        public void Or_reads_every_value_and_subscribes_on_ThreadingSettings_Default()
        {
            var sources = new[] { Observable.Range(1, 4), Observable.Return(0) };
            var matchedOnPool = false;

            using (var loop = new EventLoopScheduler())
            {
                var found = sources.Or(x => x == 4 && (matchedOnPool = Thread.CurrentThread.IsThreadPoolThread), loop, -1)
                                   .Timeout(Wait).FirstAsync().Wait();

                Assert.Equal(4, found);
            }
            Assert.True(matchedOnPool);
            Assert.Equal(4, sources.Or(x => x == 4, -1).Timeout(Wait).FirstAsync().Wait());
        }

        [Fact]
        public void Subscribe_with_traced_items_and_no_selector_traces_each_item_as_an_error()
        {
            var recorder = TraceRecorder.AsDefault();

            Observable.Range(1, 2).Subscribe("NoSelector", x => { }, ex => { }, () => { }, true);

            Assert.Equal(2, recorder.Errors.Count);
            Assert.IsType<NullReferenceException>(recorder.Errors[0]);
            Assert.Equal(2, recorder.With("NoSelector", "Int32 / ErrorGeneratingValue").Length);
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
            var timedOutOn = Observable.Never<int>()
                                       .Timeout(TimeSpan.FromMilliseconds(50), ThreadingSettings.TimeOutScheduler)
                                       .Catch<int, TimeoutException>(ex => Observable.Return(Thread.CurrentThread.ManagedThreadId))
                                       .Timeout(Wait).Wait();

            Assert.NotEqual(caller, timedOutOn);
        }
    }
}
