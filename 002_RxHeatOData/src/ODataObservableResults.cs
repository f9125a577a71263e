/*
 * Turns an OData query into an observable that pushes every entry of every result page.
 * Subscribing runs the query once on the caller's thread. Observable.Generate then follows the
 * server's continuation links on the given scheduler, each step mutating one shared State, and
 * Merge flattens each page into the observer. Disposing the subscription clears State.CanContinue
 * so no further page is requested.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;
using RxHeat.Common;
using RxHeat.Tracing;

namespace RxHeat.OData
{
	using System.Reactive.Concurrency;

	public sealed class ODataObservableResults<TEntry> : IObservable<TEntry>
	{
		private readonly object _context;
		private readonly IQueryable<TEntry> _query;
		private readonly IRxHeatTraceListner _rxHeatTraceListner;
		private readonly IScheduler _threadODataSubscription;
		private readonly string _tracerKey;
		private Assembly _callingAssembly;

		public ODataObservableResults(IQueryable<TEntry> query, DataServiceContext context, IScheduler threadODataSubscription)
		{
			_tracerKey = GetType().DescribeType();
			_rxHeatTraceListner = TraceManager.GetTracer(_tracerKey);

			_query = query;
			_context = context;
			_callingAssembly = Assembly.GetCallingAssembly();
			_threadODataSubscription = threadODataSubscription;
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "3", Justification = "SuppressMessage for R# Warning: The parameter 'observer' is never used")]
		public IDisposable Subscribe(IObserver<TEntry> observer)
		{
			IEnumerable<TEntry> response;
			try
			{
				// Execute is bound at run time, so the first page is fetched synchronously inside
				// Subscribe, before the scheduler is involved; a failure here reaches the observer
				// directly.
				var queryAsDynamic = (dynamic)_query;
				var results = (IEnumerable<TEntry>)queryAsDynamic.Execute();
				if (results == null)
				{
					// A null first response yields an empty handle and no notifications at all, not
					// even OnCompleted.
					return Disposable.Empty;
				}
				response = results;
			}
			catch (Exception ex)
			{
				_rxHeatTraceListner.Error(ex, new TraceDetails(_tracerKey, Thread.CurrentThread.ToTraceString(_tracerKey), () => string.Format("Error during executing {0}", _query)));
				observer.OnError(ex);
				return Disposable.Empty;
			}

			// One State instance is both the Generate seed and part of the returned handle, which
			// is how disposing the subscription stops paging.
			var state = new State
			{
				CanContinue = true,
				Response = response
			};

			IDisposable firstDisposable = null;

			try
			{
				// Generate checks CanContinue, emits the current page, then calls MoveToNextState.
				// For three pages: page 1 is emitted, page 2 fetched and emitted, page 3 fetched
				// and emitted, then the missing continuation clears CanContinue and the sequence
				// completes.
				IObservable<TEntry> getResults = Observable.Merge(Observable.Generate(state, state1 => state1.CanContinue, MoveToNextState,
					GetCurrentValue, _threadODataSubscription));

				firstDisposable = getResults.Subscribe(_tracerKey, observer);

				firstDisposable.TraceDisposable(_tracerKey, "DataServiceContext Context HC:" + _context.GetHashCode());
			}
			catch (Exception ex)
			{
				// firstDisposable may still be null here; the composite below then holds only State.
				observer.OnError(ex);
			}

			// Disposing State clears CanContinue, so Generate stops at its next condition check
			// even if more continuations exist.
			return new CompositeDisposable(state, firstDisposable ?? Disposable.Empty);
		}

		private static IObservable<TEntry> GetCurrentValue(State state)
		{
			// Response is null only when a continuation request returned null; that page then
			// contributes no entries.
			if (state.Response == null)
			{
				return Observable.Empty<TEntry>();
			}
			return Observable.ToObservable(state.Response);
		}

		/// <summary>
		/// Mutates and returns the same State instance. A failed continuation request ends paging
		/// with OnError, after the pages already fetched.
		/// </summary>
		private State MoveToNextState(State state)
		{
			dynamic response = state.Response;
			// GetContinuation is resolved at run time on the current page's response; null means
			// the last page has been read.
			dynamic continuation = response.GetContinuation();

			if (continuation == null)
			{
				state.CanContinue = false;
				return state;
			}

			dynamic nextResponse;
			try
			{
				var contextAsDynamic = (dynamic)_context;
				nextResponse = contextAsDynamic.Execute(continuation);
			}
			catch (Exception)
			{
				// Clearing the flag before rethrowing leaves State marked finished while Generate
				// passes the exception on.
				state.CanContinue = false;
				throw;
			}

			state.Response = (IEnumerable<TEntry>)nextResponse;

			return state;
		}

		private sealed class State : IDisposable
		{
			private bool _canContinue;
			private IEnumerable<TEntry> _response;

			public bool CanContinue
			{
				get { return _canContinue; }
				set { _canContinue = value; }
			}

			public IEnumerable<TEntry> Response
			{
				get { return _response; }
				set { _response = value; }
			}

			public void Dispose()
			{
				CanContinue = false;
			}
		}
	}
}
