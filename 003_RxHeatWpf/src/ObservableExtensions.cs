using System.ComponentModel;
using System.Reactive;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Windows.Threading;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using RxHeat.Threading;
using RxHeat.Common;
using RxHeat.Tracing;

namespace RxHeat.Wpf
{
	/// <summary>
	/// Extension Class holding different extensions
	/// </summary>
	public static class ObservableExtensions
	{
		/// <summary>
		/// Schedules the action onto the Dispatcher with the specified dispatcher priority.
		/// </summary>
		/// <param name="dispatcherScheduler">The dispatcher scheduler.</param>
		/// <param name="action">The action.</param>
		/// <param name="dispatcherPriority">The dispatcher priority.</param>
		/// <exception cref="ArgumentNullException">Action is null</exception>
		public static void Schedule(this DispatcherScheduler dispatcherScheduler, Action action, DispatcherPriority dispatcherPriority)
		{
			if (action == null)
				throw new ArgumentNullException("action");

			// Returns at once without waiting for the action, so any exception is raised on the
			// dispatcher thread, not to the caller.
			dispatcherScheduler.Dispatcher.BeginInvoke(action, dispatcherPriority);
		}

		/// <summary>
		/// Invokes the action on the Dispatcher.
		/// </summary>
		/// <param name="dispatcherScheduler">The dispatcher scheduler.</param>
		/// <param name="action">The action.</param>
		/// <exception cref="ArgumentNullException">Action is null</exception>
		public static void Invoke(this DispatcherScheduler dispatcherScheduler, Action action)
		{
			if (action == null)
				throw new ArgumentNullException("action");

			// Calls from a non-UI thread block until the dispatcher has run the action; on the UI
			// thread it runs inline to avoid waiting on itself.
			if (!dispatcherScheduler.Dispatcher.CheckAccess())
			{
				dispatcherScheduler.Dispatcher.Invoke(action);
				return;
			}

			action();
		}

		/// <summary>
		/// Invokes the action with background scheduler priority on the Dispatcher.
		/// </summary>
		/// <param name="dispatcherScheduler">The dispatcher scheduler.</param>
		/// <param name="action">The action.</param>
		/// <exception cref="ArgumentNullException">Action is null</exception>
		public static void ScheduleBackgroundPriority(this DispatcherScheduler dispatcherScheduler, Action action)
		{
			if (action == null)
				throw new ArgumentNullException("action");

			// Background priority runs after input and rendering work queued on the dispatcher.
			dispatcherScheduler.Dispatcher.BeginInvoke(action, DispatcherPriority.Background);
		}

		/// <summary>
		/// LINQ to Observable Collection
		/// </summary>
		/// <typeparam name="TEntity">Type of Collection</typeparam>
		/// <param name="contextEntity">Sequence Collection</param>
		/// <param name="collectionToRefresh">Resulting Observable Collection</param>
		/// <param name="oDataTimeOut">The timeout.</param>
		/// <param name="subscriptionScheduler">The subscription scheduler.</param>
		/// <param name="observableCollectionScheduler">The observable collection scheduler.</param>
		/// <exception cref="TimeoutException">OData Call is taking to long.</exception>
		/// <returns></returns>
		public static IObservable<bool> ToObservableCollection<TEntity>(this IQueryable<TEntity> contextEntity, ObservableCollection<TEntity> collectionToRefresh, TimeSpan oDataTimeOut, IScheduler subscriptionScheduler = null, IScheduler observableCollectionScheduler = null)
		{
			try
			{
				return Observable.Defer(() =>
				Observable.Create<AysncResult<IList<TEntity>>>(observer =>
				{
					var result = new List<TEntity>();
					IDisposable internalDisposable = null;
					var tracingKey = string.Format(@"{0} Stream", typeof(TEntity).DescribeType());

					// internalDisposable is still null when passed to TraceObservable here; it is
					// only assigned once Subscribe returns.
					internalDisposable = contextEntity.ToObservable(subscriptionScheduler ?? Scheduler.Default)
					.TraceObservable(() => tracingKey, internalDisposable)
					.Subscribe(result.Add,
					ex =>
					{
						internalDisposable.TraceOnError(tracingKey, ex);
						// A failed query is turned into a faulted result followed by completion
						// instead of OnError, so the pipeline below can report false rather than
						// terminate with an error.
						observer.OnNext(new AysncResult<IList<TEntity>>(ex));
						observer.OnCompleted();
					},
					() =>
					{
						internalDisposable.TraceOnCompleted(tracingKey);
						observer.OnNext(new AysncResult<IList<TEntity>>(result));
						observer.OnCompleted();
					});

					internalDisposable.TraceSubscription(tracingKey);
					return internalDisposable;
				}
				))
				.Timeout(oDataTimeOut, ThreadingSettings.TimeOutScheduler)
				.ObserveOn(observableCollectionScheduler ?? DispatcherScheduler.Current)
				.Do(x =>
				{
					if (!x.IsFaulted)
					{
						// The collection is cleared only on success; a faulted result leaves its
						// previous contents in place.
						collectionToRefresh.Clear();
						x.Result.ToList().ForEach(collectionToRefresh.Add);
					}
				}).Select(x => !x.IsFaulted);
			}
			catch (Exception e)
			{
				TraceManager.GetTracer("RxHeat.Wpf").Error(e, new TraceDetails(string.Empty, System.Threading.Thread.CurrentThread.ToTraceString(null), () => "Error while generating ObservableCollection from " + contextEntity));
				return Observable.Return(false);
			}
		}

		/// <summary>
		/// Observables for changes to the given ObservableCollection.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="observableCollection">The observable collection.</param>
		/// <param name="startWithInitialValues">if set to <c>true</c> [start with initial values].</param>
		/// <returns></returns>
		public static IObservable<NotifyCollectionChangedEventArgs> ToLiveObservable<T>(this ObservableCollection<T> observableCollection, bool startWithInitialValues = false)
		{
			var notifyOnChange = Observable
				.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
				handler => (sender, args) => handler(sender, args),
				handler => observableCollection.CollectionChanged += handler,
				handler => observableCollection.CollectionChanged -= handler
				)
				.Select(e => e.EventArgs);

			// Reports the whole collection as a single Add of its current items; it is evaluated
			// when this method is called, not at subscription.
			var initialvalues = Observable.Return(new NotifyCollectionChangedEventArgs(
			NotifyCollectionChangedAction.Add, observableCollection));

			return startWithInitialValues ? initialvalues.Concat(notifyOnChange) : notifyOnChange;
		}

		/// <summary>
		/// Monitors the state of the clear.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="collection">The collection.</param>
		/// <returns></returns>
		public static IObservable<bool> MonitorClearState<T>(this T collection) where T : INotifyCollectionChanged
		{
			return
			Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
			handler => (sender, args) => handler(sender, args),
			handler => collection.CollectionChanged += handler,
			handler => collection.CollectionChanged -= handler
			)
			.Select(e => e.EventArgs)
			.Select(x => x.Action == NotifyCollectionChangedAction.Reset
			|| (collection is ICollection && x.Action == NotifyCollectionChangedAction.Remove && ((ICollection)collection).Count == 0));
		}

		/// <summary>
		/// Create an Observable from INotifyPropertyChanged.PropertyChanged events
		/// </summary>
		/// <typeparam name="TNotifier"></typeparam>
		/// <param name="notifier">The notifier.</param>
		/// <returns></returns>
		public static IObservable<EventPattern<PropertyChangedEventArgs>> ObservePropertyChanged<TNotifier>(this TNotifier notifier)
		where TNotifier : INotifyPropertyChanged
		{
			return
			Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
			handler => (sender, args) => handler(sender, args),
			handler => notifier.PropertyChanged += handler,
			handler => notifier.PropertyChanged -= handler
			);
		}

		/// <summary>
		/// Create an Observable from INotifyPropertyChanged.PropertyChanged events
		/// </summary>
		/// <typeparam name="TNotifier"></typeparam>
		/// <typeparam name="TProperty"></typeparam>
		/// <param name="notifier">The notifier.</param>
		/// <param name="propertyAccessor">The property accessor.</param>
		/// <param name="startWithCurrent">if set to <c>true</c> [start with current].</param>
		/// <returns></returns>
		public static IObservable<TProperty> ObservePropertyChanged<TNotifier, TProperty>(this TNotifier notifier, Expression<Func<TNotifier, TProperty>> propertyAccessor, bool startWithCurrent = false)
		where TNotifier : INotifyPropertyChanged
		{
			// The cast throws if the expression body is not a plain member access such as x =>
			// x.Name; conversions or method calls are not accepted.
			var propertyExpression = (MemberExpression)propertyAccessor.Body;
			string name = propertyExpression.Member.Name;
			var reader = propertyAccessor.Compile();

			var notifyOnChange = Observable
				.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
				handler => (sender, args) => handler(sender, args),
				handler => notifier.PropertyChanged += handler,
				handler => notifier.PropertyChanged -= handler
				)
							.Where(p => p.EventArgs.PropertyName == name)
				.Select(p => reader(notifier));

			// If needed, start with our current property value
			return startWithCurrent
				? Observable.Defer(() => Observable.Return(reader(notifier)).Concat(notifyOnChange))
				: notifyOnChange;
		}

		/// <summary>
		/// Changed Transaction Observable
		/// </summary>
		/// <typeparam name="TNotifier">The type of the notifier.</typeparam>
		/// <typeparam name="TProperty">The type of the property.</typeparam>
		/// <param name="notifier">The notifier.</param>
		/// <param name="propertyAccessor">The property accessor.</param>
		/// <param name="startWithCurrent">if set to <c>true</c> [start with current].</param>
		public static IObservable<Tuple<TProperty, TProperty>> ObservePropertyChangedValueChanges<TNotifier, TProperty>(this TNotifier notifier, Expression<Func<TNotifier, TProperty>> propertyAccessor, bool startWithCurrent = false)
		where TNotifier : INotifyPropertyChanged
		{
			return notifier.ObservePropertyChangedValueChanges(propertyAccessor, null, startWithCurrent);
		}

		/// <summary>
		/// Changed Transaction Observable
		/// </summary>
		/// <typeparam name="TNotifier">The type of the notifier.</typeparam>
		/// <typeparam name="TProperty">The type of the property.</typeparam>
		/// <param name="notifier">The notifier.</param>
		/// <param name="propertyAccessor">The property accessor.</param>
		/// <param name="distinctOnlySelector"> </param>
		/// <param name="startWithCurrent">if set to <c>true</c> [start with current].</param>
		/// <returns></returns>
		public static IObservable<Tuple<TProperty, TProperty>> ObservePropertyChangedValueChanges<TNotifier, TProperty>(this TNotifier notifier, Expression<Func<TNotifier, TProperty>> propertyAccessor, Func<TProperty, object> distinctOnlySelector, bool startWithCurrent = false)
		where TNotifier : INotifyPropertyChanged
		{
			var accessorReader = propertyAccessor.Compile();
			var newValues = ObservePropertyChanged(notifier, propertyAccessor);

			// If needed, start with our current property value
			if (startWithCurrent)
			{
				// Copied into a separate local because newValues is reassigned next; the deferred
				// lambda must concatenate the unwrapped change stream, not itself.
				IObservable<TProperty> capturedNewValues = newValues;

				newValues = Observable.Defer(
					() => Observable.Return(accessorReader(notifier)).Concat(capturedNewValues)
				);
			}

			return Observable.Create<Tuple<TProperty, TProperty>>(
				obs =>
				{
					// Declared inside Create so each subscriber keeps its own old value rather
					// than sharing one across subscriptions.
					Tuple<TProperty, TProperty> oldNew = null;

					var newTvaluesSub = newValues;

					// When a selector is given, values whose selected key equals the previous key
					// are dropped before pairing, so they neither emit nor replace the old value.
					if (distinctOnlySelector != null)
						newTvaluesSub = newTvaluesSub.DistinctUntilChanged(distinctOnlySelector);

					return newTvaluesSub.Subscribe(
					   v =>
					   {
						   if (oldNew == null)
						   {
							   // The first value only seeds the pair and is never emitted, so a
							   // pair needs two values; with startWithCurrent the current value is
							   // the seed and the first change emits (current, new).
							   oldNew = Tuple.Create(default(TProperty), v);
							   return;
						   }
						   // Each emission pairs the previous new value with this one, e.g. values
						   // 1, 2, 5 give (1, 2) then (2, 5).
						   oldNew = Tuple.Create(oldNew.Item2, v);
						   obs.OnNext(oldNew);
					   },
					   obs.OnError, obs.OnCompleted);
				});
		}
	}
}
