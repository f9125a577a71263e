/*
 * Tests the RxHeat tracing extensions by installing a recorder as the default tracer and then
 * asserting on the lines and errors it collected under each key. Each test drives an Rx source
 * through a tracing Subscribe or TraceObservable overload, or calls the Trace helpers directly on
 * a disposable. It then checks the "HC:<hash> ==> " prefix, the "Int32 / value" item format and
 * the elapsed-time text. The listener factory and default listener are process-wide static state,
 * so tests that change the factory reset it to null in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.RegularExpressions;
using RxHeat.Tracing;
using Xunit;

namespace RxHeat.Tests
{
    public class TracingTests
    {
        [Fact]
        public void Subscribe_traces_subscribing_items_and_completion_with_the_elapsed_time()
        {
            var recorder = TraceRecorder.AsDefault();
            var source = new Subject<int>();
            var values = new List<int>();
            var completed = false;

            // The trailing true turns on per-item tracing, and the selector turns 4 into "v4",
            // which is written after the type name as "Int32 / v4"; the handle's hash code
            // prefixes every line of this subscription.
            var handle = source.Subscribe("Prices", values.Add, ex => { }, () => completed = true, true, i => "v" + i);
            source.OnNext(4);
            source.OnCompleted();

            Assert.Equal(new[] { 4 }, values);
            Assert.True(completed);
            var hashCode = "HC:" + handle.GetHashCode() + " ==> ";
            Assert.Single(recorder.With("Prices", hashCode + "Subscribing"));
            Assert.Single(recorder.With("Prices", hashCode + "Int32 / v4"));
            // The elapsed time varies from run to run, so the completion line is matched against
            // the Expect.Elapsed regex fragment rather than a fixed text.
            Assert.Matches("Completed Subscription in " + Expect.Elapsed, Assert.Single(recorder.With("Prices", "Completed")));
        }

        [Fact]
        public void Subscribe_traces_an_error_to_the_default_tracer_and_hands_it_on()
        {
            var recorder = TraceRecorder.AsDefault();
            var error = new InvalidOperationException("boom");
            Exception handed = null;

            // Observable.Throw raises OnError while Subscribe is still running, so the handler has
            // already run when the assertions follow.
            Observable.Throw<int>(error).Subscribe("Failing", x => { }, ex => handed = ex, () => { });

            Assert.Same(error, handed);
            // The same exception reaches both the caller's error handler and the default tracer's
            // error list, and its trace line carries the "ERROR " prefix.
            Assert.Same(error, Assert.Single(recorder.Errors));
            Assert.StartsWith("ERROR ", Assert.Single(recorder.With("Failing", "Observable Error, completed in ")));
        }

        [Fact]
        public void Subscribe_handle_ends_the_subscription_and_traces_it_once()
        {
            var recorder = TraceRecorder.AsDefault();
            var source = new Subject<int>();
            var values = new List<int>();

            // Item tracing is off here, so only the subscription's own lines are recorded.
            var handle = source.Subscribe("Ended", values.Add, false);
            // Disposing the handle detaches from the subject, so the later OnNext reaches no one,
            // yet the completion line is still written exactly once.
            handle.Dispose();
            source.OnNext(1);

            Assert.False(source.HasObservers);
            Assert.Empty(values);
            Assert.Single(recorder.With("Ended", "Completed Subscription in "));
        }

        [Fact]
        public void Subscribe_overloads_reach_the_observer_onNext_and_onCompleted()
        {
            TraceRecorder.AsDefault();
            var notifications = new List<string>();
            var observer = Observer.Create<int>(i => notifications.Add("observer " + i), ex => { }, () => notifications.Add("observer done"));

            // Observable.Return emits during Subscribe, so the three sources finish in call order;
            // overload B takes no onCompleted, so nothing follows "onNext 2".
            Observable.Return(1).Subscribe("A", observer);
            Observable.Return(2).Subscribe("B", i => notifications.Add("onNext " + i), false);
            Observable.Return(3).Subscribe("C", i => notifications.Add("onNext " + i), () => notifications.Add("done"));

            Assert.Equal(new[] { "observer 1", "observer done", "onNext 2", "onNext 3", "done" }, notifications);
        }

        [Fact]
        public void TraceObservable_traces_the_selected_items_and_passes_all_on()
        {
            var recorder = TraceRecorder.AsDefault();

            // The predicate i != 2 decides only which items are traced; ToList shows that all
            // three items still pass through.
            var all = Observable.Range(1, 3).TraceObservable(() => "Selected", i => "n" + i, i => i != 2, null).ToList().Wait();
            // With no selector the item is traced through its ToString, and with no subscription
            // handle the hash-code slot reads "NA".
            Observable.Return(5).TraceObservable(() => "Plain").Wait();

            Assert.Equal(new[] { 1, 2, 3 }, all);
            Assert.Single(recorder.With("Selected", "Int32 / n1"));
            Assert.Empty(recorder.With("Selected", "Int32 / n2"));
            Assert.Single(recorder.With("Selected", "Int32 / n3"));
            Assert.Single(recorder.With("Plain", "HC:NA ==> Int32 / 5"));
        }

        [Fact]
        public void TraceObservable_traces_a_failing_key_or_value_function_as_an_error_and_goes_on()
        {
            var recorder = TraceRecorder.AsDefault();
            Func<string> failingKey = () => { throw new InvalidOperationException("key"); };
            Func<int, string> failingValue = i => { throw new InvalidOperationException("value"); };

            // Both functions throw for each of the two items, giving 2 × 2 = 4 recorded errors;
            // each item is still traced, under the fallback key "ErrorGeneratingKey" with the
            // value "ErrorGeneratingValue", and still passed on.
            var all = Observable.Range(1, 2).TraceObservable(failingKey, failingValue).ToList().Wait();

            Assert.Equal(new[] { 1, 2 }, all);
            Assert.Equal(4, recorder.Errors.Count);
            Assert.Equal(2, recorder.With("ErrorGeneratingKey", "Int32 / ErrorGeneratingValue").Length);
        }

        [Fact]
        public void Tracing_by_hand_times_a_subscription_once()
        {
            var recorder = TraceRecorder.AsDefault();
            // The BooleanDisposable serves only as an object whose hash code identifies the traced
            // subscription.
            var subscription = new BooleanDisposable();
            var error = new InvalidOperationException("late");

            // TraceSubscription starts the timing and the first TraceOnCompleted reports the time.
            // The later TraceOnError shows "~ Seconds" in place of a duration, so a subscription
            // is timed only once, though the error is still recorded.
            subscription.TraceSubscription("Manual");
            subscription.TraceOnCompleted("Manual");
            subscription.TraceOnError("Manual", error);
            // TraceDisposable writes its free text under the same hash-code prefix.
            subscription.TraceDisposable("Manual", "note");
            ((IDisposable)null).TraceOnCompleted("Manual");

            var hashCode = "HC:" + subscription.GetHashCode() + " ==> ";
            Assert.Single(recorder.With("Manual", hashCode + "Subscribing"));
            Assert.Matches(hashCode + "Completed Subscription in " + Expect.Elapsed, Assert.Single(recorder.With("Manual", hashCode + "Completed")));
            Assert.Single(recorder.With("Manual", hashCode + "Observable Error, completed in ~ Seconds"));
            Assert.Same(error, Assert.Single(recorder.Errors));
            Assert.Single(recorder.With("Manual", hashCode + "note"));
            // A null disposable is traced with "NA" for both the hash code and the elapsed time.
            Assert.Single(recorder.With("Manual", "HC:NA ==> Completed Subscription in NA"));
        }

        [Fact]
        public void TraceManager_keeps_a_tracer_per_key_from_the_factory()
        {
            var made = new List<string>();
            // The factory records every key it is asked for, so the test can tell whether a tracer
            // was newly made.
            TraceManager.AssignTraceListenerFactory(key => { made.Add(key); return new TraceRecorder(); });
            try
            {
                var first = TraceManager.GetTracer("PerKey.A");
                // A second request for the same key returns the tracer made the first time.
                Assert.Same(first, TraceManager.GetTracer("PerKey.A"));
                Assert.NotSame(first, TraceManager.GetTracer("PerKey.B"));
                Assert.Contains("PerKey.B", made);
            }
            finally
            {
                // Resetting the factory keeps this test's tracers from leaking into others.
                TraceManager.AssignTraceListenerFactory(null);
            }
            // With no factory assigned, GetTracer falls back to DefaultRxHeatTraceListner.
            Assert.IsType<DefaultRxHeatTraceListner>(TraceManager.GetTracer("PerKey.C"));
        }

        [Fact]
        public void AssignDefaultTraceListener_swaps_the_default_tracer_and_ignores_null()
        {
            var old = TraceRecorder.AsDefault();
            var next = new TraceRecorder();

            TraceManager.AssignDefaultTraceListener(next);
            // Assigning null is ignored, so the tracer from the line before stays the default.
            TraceManager.AssignDefaultTraceListener(null);

            Assert.Same(next, TraceManager.DefaultTracer);
            // The replacement is announced on the outgoing tracer under the key "TraceManager" and
            // names both listener types; the new tracer receives nothing, not even for the ignored
            // null.
            Assert.Single(old.With("TraceManager", "Replacing RxHeat Default TraceListener TraceRecorder,TraceRecorder"));
            Assert.Empty(next.Lines);
        }

        [Fact]
        public void DefaultRxHeatTraceListner_writes_to_System_Diagnostics_Trace()
        {
            var written = new StringWriter();
            var listener = new TextWriterTraceListener(written);
            // Trace.Listeners is process-wide, so the capturing listener is removed again in the
            // finally block.
            Trace.Listeners.Add(listener);
            try
            {
                // Clearing the factory makes GetTracer return the default listener, which writes
                // through System.Diagnostics.Trace.
                TraceManager.AssignTraceListenerFactory(null);
                var tracer = TraceManager.GetTracer("Diagnostics");
                tracer.Trace(new TraceDetails("k1", "th", "hello"));
                tracer.Error(new InvalidOperationException("bad"), new TraceDetails("k2", "th", "failed"));
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            var text = written.ToString();
            // A trace line puts the tracer key "Diagnostics" after the details. An error line puts
            // the key straight after "ERROR" and appends the exception, which is why the regex
            // escapes the pipes and dots.
            Assert.Contains("TRACE Key: k1 | th | TraceMessage: hello | TraceMessageBox:null, Diagnostics", text);
            Assert.Matches(new Regex(@"ERROR Diagnostics, Key: k2 \| th \| TraceMessage: failed \| TraceMessageBox:null, Exception System\.InvalidOperationException: bad"), text);
        }
    }
}
