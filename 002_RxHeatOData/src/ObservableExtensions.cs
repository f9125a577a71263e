/*
 * Adds a DataServiceContext extension that wraps a query and scheduler in ODataObservableResults,
 * so a query's entries are pushed page by page to subscribers.
 */
using System;
using System.Data.Services.Client;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using RxHeat.Common;
using RxHeat.Tracing;

namespace RxHeat.OData
{
	public static class ObservableExtensions
	{
		public static IObservable<TEntity> ToObservable<TEntity>(this DataServiceContext dbContext, IQueryable<TEntity> query, IScheduler threadODataSubscription)
		{
			return new ODataObservableResults<TEntity>(query, dbContext, threadODataSubscription);
		}
	}
}
