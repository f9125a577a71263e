/*
 * Tests the RxHeat WPF helpers: loading an IQueryable into an ObservableCollection under a
 * timeout, turning collection and property-change events into observables, and the
 * DispatcherScheduler argument checks. Loading tests pass Scheduler.Default and
 * Scheduler.Immediate and block on the result, bounded by Wait so that a result which never
 * arrives fails instead of hanging. Notifier raises PropertyChanged on every set, and Failing and
 * Slow fail or stall only once they are enumerated.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Windows.Threading;
using RxHeat.Wpf;
using Xunit;

namespace RxHeat.Wpf.Tests
{
    public class WpfTests
    {
        /// <summary>
        /// Upper bound for each blocking wait; past it the test ends with a TimeoutException.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        [Fact]
        public void ToObservableCollection_replaces_the_collection_with_the_query()
        {
            // The 9 already in the collection shows that the query's results replace the contents
            // rather than being appended.
            var collection = new ObservableCollection<int> { 9 };

            var loaded = new[] { 1, 2, 3 }.AsQueryable()
                                         .ToObservableCollection(collection, Wait, Scheduler.Default, Scheduler.Immediate)
                                         .Timeout(Wait).Wait();

            Assert.True(loaded);
            Assert.Equal(new[] { 1, 2, 3 }, collection);
        }

        [Fact]
        public void ToObservableCollection_answers_false_for_a_failing_query_and_keeps_the_collection()
        {
            var collection = new ObservableCollection<int> { 9 };

            var loaded = Failing().AsQueryable()
                                  .ToObservableCollection(collection, Wait, Scheduler.Default, Scheduler.Immediate)
                                  .Timeout(Wait).Wait();

            // Failing yields 1 before it throws, yet the collection keeps only its 9, so none of
            // the partial results are written in; the failure surfaces as false rather than as an
            // error.
            Assert.False(loaded);
            Assert.Equal(new[] { 9 }, collection);
        }

        [Fact]
        public void ToObservableCollection_ends_in_TimeoutException_for_a_slow_query()
        {
            var collection = new ObservableCollection<int>();

            // The 100 ms limit is far below Slow's two-second sleep, so Wait rethrows the
            // TimeoutException.
            var loading = Slow().AsQueryable()
                                .ToObservableCollection(collection, TimeSpan.FromMilliseconds(100), Scheduler.Default, Scheduler.Immediate);

            Assert.Throws<TimeoutException>(() => loading.Wait());
        }

        [Fact]
        public void ToLiveObservable_reports_changes_after_the_initial_values_when_asked()
        {
            var collection = new ObservableCollection<string> { "a" };
            var plain = new List<NotifyCollectionChangedEventArgs>();
            var withInitial = new List<NotifyCollectionChangedEventArgs>();
            collection.ToLiveObservable().Subscribe(plain.Add);
            // With true, the first event is an Add for the existing items.
            collection.ToLiveObservable(true).Subscribe(withInitial.Add);

            collection.Add("b");

            Assert.Equal("b", Assert.Single(plain).NewItems[0]);
            Assert.Equal(2, withInitial.Count);
            Assert.Equal(NotifyCollectionChangedAction.Add, withInitial[0].Action);
            // "b" was added after subscribing yet appears among the initial event's items, so
            // those items are read when the test checks them, not when the subscription was made.
            Assert.Equal(new[] { "a", "b" }, withInitial[0].NewItems.Cast<string>());
            // Later changes reach both subscribers as the same event-args object.
            Assert.Same(plain[0], withInitial[1]);
        }

        [Fact]
        public void MonitorClearState_is_true_on_a_clear_or_when_removing_empties_the_collection()
        {
            var collection = new ObservableCollection<int> { 1, 2 };
            var states = new List<bool>();
            collection.MonitorClearState().Subscribe(states.Add);

            collection.Add(3);
            collection.Remove(3);
            collection.Remove(2);
            collection.Remove(1);
            collection.Clear();

            // Add 3 leaves three items (false), removing 3 and then 2 leaves two and then one
            // (false, false), removing 1 empties the collection (true), and Clear is a reset
            // (true).
            Assert.Equal(new[] { false, false, false, true, true }, states);
        }

        [Fact]
        public void ObservePropertyChanged_follows_the_events_or_the_named_property()
        {
            var notifier = new Notifier { Name = "first" };
            var events = new List<string>();
            var names = new List<string>();
            var namesFromCurrent = new List<string>();
            notifier.ObservePropertyChanged().Subscribe(e => events.Add(e.EventArgs.PropertyName));
            // The selector form reports only new values of Name, so the Age change is not seen;
            // with true, the current "first" is also emitted on subscribing.
            notifier.ObservePropertyChanged(n => n.Name).Subscribe(names.Add);
            notifier.ObservePropertyChanged(n => n.Name, true).Subscribe(namesFromCurrent.Add);

            notifier.Age = 3;
            notifier.Name = "second";

            Assert.Equal(new[] { "Age", "Name" }, events);
            Assert.Equal(new[] { "second" }, names);
            Assert.Equal(new[] { "first", "second" }, namesFromCurrent);
        }

        [Fact]
        public void ObservePropertyChangedValueChanges_pairs_each_value_with_the_one_before()
        {
            var notifier = new Notifier { Age = 1 };
            var pairs = new List<Tuple<int, int>>();
            var fromCurrent = new List<Tuple<int, int>>();
            var distinct = new List<Tuple<int, int>>();
            notifier.ObservePropertyChangedValueChanges(n => n.Age).Subscribe(pairs.Add);
            notifier.ObservePropertyChangedValueChanges(n => n.Age, true).Subscribe(fromCurrent.Add);
            notifier.ObservePropertyChangedValueChanges(n => n.Age, a => a / 10).Subscribe(distinct.Add);

            foreach (var age in new[] { 2, 5, 12 })
                notifier.Age = age;

            // The starting Age of 1 is not emitted, so the assignments 2, 5 and 12 give the pairs
            // (2,5) and (5,12); with true, 1 leads and adds (1,2).
            Assert.Equal(new[] { Tuple.Create(2, 5), Tuple.Create(5, 12) }, pairs);
            Assert.Equal(new[] { Tuple.Create(1, 2), Tuple.Create(2, 5), Tuple.Create(5, 12) }, fromCurrent);
            // Keyed by a / 10, the values 2, 5 and 12 map to 0, 0 and 1; 5 repeats the key of 2
            // and is dropped, leaving the single pair (2,12).
            Assert.Equal(new[] { Tuple.Create(2, 12) }, distinct);
        }

        [Fact]
        public void Dispatcher_helpers_refuse_a_null_action_before_reaching_the_dispatcher()
        {
            var scheduler = new DispatcherScheduler(Dispatcher.CurrentDispatcher);

            // Both helpers must throw with ParamName "action" before anything is queued on the
            // dispatcher.
            Assert.Equal("action", Assert.Throws<ArgumentNullException>(() => scheduler.Schedule(null, DispatcherPriority.Normal)).ParamName);
            Assert.Equal("action", Assert.Throws<ArgumentNullException>(() => scheduler.ScheduleBackgroundPriority(null)).ParamName);
        }

        /// <summary>
        /// Iterator method: nothing runs until enumeration, and the throw comes on the second
        /// MoveNext, after 1 has been yielded.
        /// </summary>
        private static IEnumerable<int> Failing()
        {
            yield return 1;
            throw new InvalidOperationException("query failed");
        }

        private static IEnumerable<int> Slow()
        {
            // The sleep runs on the first MoveNext, not when Slow is called.
            Thread.Sleep(TimeSpan.FromSeconds(2));
            yield return 1;
        }

        public class Notifier : INotifyPropertyChanged
        {
            private int _age;
            private string _name;

            public event PropertyChangedEventHandler PropertyChanged;

            public int Age
            {
                get { return _age; }
                set { _age = value; Raise("Age"); }
            }

            public string Name
            {
                get { return _name; }
                set { _name = value; Raise("Name"); }
            }

            private void Raise(string name)
            {
                // Copying the handler first means one removed between the check and the call
                // cannot leave a null to invoke.
                var handler = PropertyChanged;
                if (handler != null)
                    handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
