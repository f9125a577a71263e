/*
 * Waits for several sources and emits one array holding each source's last outcome in source
 * order. Errors are caught and turned into faulted results, so a failing source does not end the
 * whole join.
 */
namespace RxHeat.Threading
{
    using RxHeat.Tracing;
    using System;
    using System.Linq;
    using System.Reactive;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;

    public static class ObservableExtensions
    {
        public static IObservable<AysncResult<TSource>[]> ForkJoinRx1<TSource>(string tracingKey = "ForkJoinRx1", params IObservable<TSource>[] sources)
        {
            return Observable.Create<AysncResult<TSource>[]>(observer =>
            {
                AysncResult<TSource>[] results = new AysncResult<TSource>[sources.Length];
                IDisposable internalDisposable = null;
                internalDisposable = sources
                    .Select((o, i) => o
                        .Select(x => new AysncResult<TSource>(x))
                        .Catch<AysncResult<TSource>, Exception>(ex =>
                        {
                            internalDisposable.TraceOnError(tracingKey, ex);
                            return Observable.Return(new AysncResult<TSource>(ex));
                        })
                        .TakeLast(1).Do(v => results[i] = v).DefaultIfEmpty())
                    .Merge()
                    .Count()
                    .Where(c => c == sources.Length)
                    .Select(_ => results)
                    .Subscribe(observer);

                return internalDisposable;
            });
        }

    }
}
