#region using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;

#endregion

namespace RxHeat.WPF.FxSample
{
    /// <summary>
    ///     Live FX rates against the US dollar for the currencies the grid prices orders in.
    /// </summary>
    public class FxRateStream
    {
        private static readonly IDictionary<string, decimal> StartRates = new Dictionary<string, decimal>
        {
            { "GBP", 0.79m }, { "INR", 83.20m }, { "ZAR", 18.60m }, { "EUR", 0.92m },
            { "AUD", 1.52m }, { "CAD", 1.36m }, { "JPY", 149.50m }
        };

        /// <summary>
        ///     Endless: every two seconds each currency's rate moves by up to half a percent either
        ///     way from its last one, starting from StartRates for each subscriber. Slower than the
        ///     window's one-second per-currency Throttle, so each new rate gets through.
        /// </summary>
        public static readonly IObservable<CurrencyRate> FxRates = Observable.Create<CurrencyRate>(observer =>
        {
            var random = new Random();
            var rates = new Dictionary<string, decimal>(StartRates);
            return Observable.Interval(TimeSpan.FromSeconds(2))
                .Subscribe(tick =>
                {
                    foreach (var currency in rates.Keys.ToList())
                    {
                        rates[currency] = Math.Round(rates[currency]*(1 + (decimal) (random.NextDouble() - 0.5)/100), 4);
                        observer.OnNext(new CurrencyRate {Currency = currency, Rate = rates[currency]});
                    }
                });
        });

        public class CurrencyRate
        {
            public string Currency { get; set; }
            public decimal Rate { get; set; }
        }
    }
}
