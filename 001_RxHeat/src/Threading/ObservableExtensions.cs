/*
 * Runs several observables at once and emits one array holding each source's final outcome, in
 * source order, after all of them complete. Each source is mapped to its last value wrapped in
 * AysncResult, with an error turned into a faulted AysncResult and traced rather than ending the
 * whole stream. Each subscription gets its own results array. If any source never completes,
 * nothing is emitted.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using RxHeat.Tracing;

namespace RxHeat.Threading
{
    public static class ObservableExtensions
    {
        public static IObservable<AysncResult<TSource>[]> ForkJoinRx1<TSource>(string tracingKey = "ForkJoinRx1",
                                                                               params IObservable<TSource>[] sources)
        {
            return Observable.Create<AysncResult<TSource>[]>(observer =>
                                                             {
                                                                 // Each slot is filled by index i as a source
                                                                 // finishes; a source that completes with no values
                                                                 // leaves its slot null.
                                                                 var results = new AysncResult<TSource>[sources.Length];

                                                                 IDisposable internalDisposable = null;
                                                                 internalDisposable =
                                                                     sources
                                                                                                          .Select((o, i) =>
                                                                                                                  o
                                                                                                                      .Select(x => new AysncResult<TSource>(x))
                                                                                                                      .Catch<AysncResult<TSource>, Exception>(
                                                                                                                          ex =>
                                                                                                                              {
                                                                                                                                  // Traces the error under tracingKey before it is
                                                                                                                                  // replaced by a faulted result, so the other sources
                                                                                                                                  // keep running.
                                                                                                                                  internalDisposable
                                                                                                                                      .TraceOnError(
                                                                                                                                          tracingKey,
                                                                                                                                          ex);
                                                                                                                                  // TakeLast(1) keeps only the final item, so a source
                                                                                                                                  // that emits 1 and 2 yields Result 2, and one that
                                                                                                                                  // fails yields the faulted result. DefaultIfEmpty
                                                                                                                                  // makes an empty source emit one item too.
                                                                                                                                  return Observable.Return(new AysncResult<TSource>(ex));
                                                                                                                              }).TakeLast(1).Do(v => results[i] = v).DefaultIfEmpty())
                                                                         .Merge()
                                                                         .Count()
                                                                         .Where(c => c == sources.Length)
                                                                         .Select(i => results)
                                                                         .Subscribe(observer);

                                                                 return internalDisposable;
                                                             });
        }
    }
}
