#region using

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Services.Client;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using PostSharp.NotifyPropertyChanged;
using RxHeat.OData;
using RxHeat.Tracing;
using RxHeat.WPF.FxSample.SampleData;

#endregion

namespace RxHeat.WPF.FxSample
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        private static readonly NorthwindEntities _northwindEntities = new NorthwindEntities(
            new Uri("http://services.odata.org/Northwind/Northwind.svc/"));

        private readonly ObservableCollection<GridRowVM> _boundCollection
            = new ObservableCollection<GridRowVM>();

        private readonly IScheduler _dispatcher = DispatcherScheduler.Current;
        private readonly FxRateStream _fxRateStream;
        private CompositeDisposable _orderDisposables;

        public MainWindow()
        {
            InitializeComponent();
            grdData.ItemsSource = _boundCollection;
            _fxRateStream = new FxRateStream();
        }

        /// <summary>
        /// Each click disposes the previous load and any FX subscriptions before starting again, so
        /// batches from an earlier load never reach the cleared grid.
        /// </summary>
        private void BtnLoad_OnClick(object sender = null, RoutedEventArgs e = null)
        {
            //dispose any existing subscriptions & clear grid
            if (_orderDisposables != null) _orderDisposables.Dispose();
            _boundCollection.Clear();

            // Setting %Loading%
            lblLoading.Visibility = Visibility.Visible;
            lblCount.Content = 0;

            var orderDisposables = _orderDisposables = new CompositeDisposable();

            // Read on the UI thread before scheduling, because the radio button cannot be touched
            // from the background thread that builds the query.
            var useRxHeatOData = rdbRxHeatOData.IsChecked ?? false;

            //Start loading data
            Scheduler.Default.Schedule(() =>
            {
                //Start loading data
                var orders = DataObservable(useRxHeatOData);

                // The chain runs on a pool thread, while completion later touches the UI and the
                // FX handlers; this subscription is added from that background thread to this
                // load's container, which a later click has disposed already if it came first.
                orderDisposables.Add(

                    // Buffering Observations as we get them.  Flush every 100 items or 500ms.
                    // Items are added to the grid in bulk, always using the Dispatcher.

                    orders.TraceObservable( () => "GridRowVm")
                        .Buffer(TimeSpan.FromMilliseconds(500), 100)
                        .ObserveOn(_dispatcher)
                        .Subscribe("RxHeat.WPF.FxSample", (IList<GridRowVM> gr) =>
                        {
                            foreach (var gridRowVm in gr)
                            {
                                _boundCollection.Add(gridRowVm);
                            }

                            // The count is updated once per batch, not once per row.
                            lblCount.Content = _boundCollection.Count;

                            // Display some loading message
                            if (lblLoadingDescription.Content.ToString().Contains("..."))
                                lblLoadingDescription.Content = "Loading";
                            else

                                lblLoadingDescription.Content += ".";
                        },
                            (Exception ex) =>
                            {
                                // On error the loading border stays visible and shows the
                                // exception text.
                                lblLoadingDescription.Content = string.Format("Error... {0}", ex);
                            },
                            () =>
                            {
                                // Runs only after every order has been loaded, so FX enrichment
                                // iterates a collection that is no longer growing.
                                lblLoading.Visibility = Visibility.Collapsed;
                                // Completion is observed on the dispatcher, so FX subscriptions
                                // start from the UI thread.
                                StartFxEnrichment();
                            },
                            false,
                            null));
            });
        }


        /// <summary>
        ///     Start the Enrichment of the Prices with FX.
        /// </summary>
        private void StartFxEnrichment()
        {
            // Go through our Grouped Fx Rate.  Do not buffer it.
            // We should get very few of them.
            _orderDisposables.Add(
                FxRateStream.FxRates
                    .GroupBy(fxRate => fxRate.Currency)
                    .Subscribe(keyRate =>
                        _orderDisposables.Add(
                            keyRate
                                .Throttle(TimeSpan.FromSeconds(1))
                                .ObserveOn(_dispatcher)
                                .Subscribe(UpdateOrderCurrencyPrices))));
        }

        /// <summary>
        /// The throttled rates are observed on the dispatcher, so this loop over the bound
        /// collection runs on the UI thread, never beside a Load that clears or fills it.
        /// </summary>
        private void UpdateOrderCurrencyPrices(FxRateStream.CurrencyRate x)
        {
            foreach (var gridRowVm in _boundCollection)
            {
                // Rounded to two decimals, e.g. rate 0.6523 times unit price 18.00 gives 11.7414,
                // shown as 11.74.
                var updateprice = Math.Round(x.Rate*gridRowVm.UnitPrice, 2);
                // The match ignores case; a currency not listed here leaves every row unchanged.
                switch (x.Currency.ToUpper())
                {
                    case "GBP":
                        gridRowVm.GBPprice = updateprice;
                        break;
                    case "INR":
                        gridRowVm.INRprice = updateprice;
                        break;
                    case "ZAR":
                        gridRowVm.ZARprice = updateprice;
                        break;
                    case "EUR":
                        gridRowVm.EURprice = updateprice;
                        break;
                    case "AUD":
                        gridRowVm.AUDprice = updateprice;
                        break;
                    case "CAD":
                        gridRowVm.CADprice = updateprice;
                        break;
                    case "JPY":
                        gridRowVm.JPYprice = updateprice;
                        break;
                }
            }
        }

        /// <summary>
        /// Each call builds its own EventLoopScheduler, so every load gets a fresh background
        /// thread running at the lowest priority; it is disposed when the load ends or is
        /// disposed.
        /// </summary>
        private static IObservable<GridRowVM> DataObservable( bool useRxHeatOData)
        {
            // Start loading in separate thread
            var bg = new EventLoopScheduler(s => new Thread(s)
            {
                Name = "OData Products Query",
                IsBackground = true,
                Priority = ThreadPriority.Lowest,
            });

            // The expands bring Customer and each line's Product and Supplier back in the same
            // query (Freight is a plain property of the order and comes with it), so the
            // projection below can read them without further requests.
            var oDataOrders = _northwindEntities.Orders
                .Expand(o => o.Customer)
                .Expand("Order_Details/Product/Supplier");

            // Either path yields orders on the bg thread; the choice comes from the radio buttons
            // on the form.
            var orderStream = useRxHeatOData ?  new ODataObservableResults<Order>(oDataOrders, _northwindEntities, bg)
                :  oDataOrders.ToObservable(bg);

            // split the order into Order Line Items and project each OrderID/LineItem to GridRowVM
            var gridRowVmStream = orderStream
                .Do( p => Debug.WriteLine("Order ID ===> {0}", p.OrderID ) )
                .SelectMany(o => o.Order_Details, (o, c) => new GridRowVM
                {
                    OrderID = o.OrderID,
                    CompanyName = o.Customer.CompanyName,
                    ProductID = c.ProductID,
                    ProductName = c.Product.ProductName,
                    Freight = o.Freight,
                    RequiredDate = o.RequiredDate,
                    SupplierName = c.Product.Supplier.CompanyName,
                    UnitPrice = c.UnitPrice,
                    Volume = c.Quantity
                });

            return gridRowVmStream.Finally(bg.Dispose);
        }

        /// <summary>
        /// Disposing on close stops the loading pipeline and the live rate subscriptions so they no
        /// longer post to a closed window.
        /// </summary>
        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            if (_orderDisposables != null) _orderDisposables.Dispose();
        }

        /// <summary>
        /// PostSharp adds the change notification, so the plain auto-properties below still refresh
        /// the grid when the FX prices are set.
        /// </summary>
        [NotifyPropertyChanged]
        public class GridRowVM : INotifyPropertyChanged
        {
            #region Properties

            public int OrderID { get; set; }
            public string CompanyName { get; set; }
            public int ProductID { get; set; }
            public string ProductName { get; set; }
            public decimal? Freight { get; set; }
            public DateTime? RequiredDate { get; set; }
            public string SupplierName { get; set; }
            public decimal UnitPrice { get; set; }
            public short Volume { get; set; }
            public decimal GBPprice { get; set; }
            public decimal ZARprice { get; set; }
            public decimal INRprice { get; set; }
            public decimal EURprice { get; set; }
            public decimal AUDprice { get; set; }
            public decimal CADprice { get; set; }
            public decimal JPYprice { get; set; }

            #endregion

            public event PropertyChangedEventHandler PropertyChanged;

            public override string ToString()
            {
                var builder = new StringBuilder();
                builder.Append("{ OrderID = ");
                builder.Append(OrderID);
                builder.Append(", CompanyName = ");
                builder.Append(CompanyName);
                builder.Append(", ProductID = ");
                builder.Append(ProductID);
                builder.Append(", ProductName = ");
                builder.Append(ProductName);
                builder.Append(", Freight = ");
                builder.Append(Freight);
                builder.Append(", RequiredDate = ");
                builder.Append(RequiredDate);
                builder.Append(", SupplierName = ");
                builder.Append(SupplierName);
                builder.Append(", UnitPrice = ");
                builder.Append(UnitPrice);
                builder.Append(", Volume = ");
                builder.Append(Volume);
                builder.Append(" }");
                return builder.ToString();
            }

            /// <summary>
            /// Equality and hashing cover only the loaded order fields; the currency prices are
            /// left out, so re-pricing a row does not change how it compares or hashes.
            /// </summary>
            public override bool Equals(object value)
            {
                var other = value as GridRowVM;
                return other != null
                       && EqualityComparer<int>.Default.Equals(other.OrderID, OrderID)
                       && EqualityComparer<string>.Default.Equals(other.CompanyName, CompanyName)
                       && EqualityComparer<int>.Default.Equals(other.ProductID, ProductID)
                       && EqualityComparer<string>.Default.Equals(other.ProductName, ProductName)
                       && EqualityComparer<decimal?>.Default.Equals(other.Freight, Freight)
                       && EqualityComparer<DateTime?>.Default.Equals(other.RequiredDate, RequiredDate)
                       && EqualityComparer<string>.Default.Equals(other.SupplierName, SupplierName)
                       && EqualityComparer<decimal>.Default.Equals(other.UnitPrice, UnitPrice)
                       && EqualityComparer<short>.Default.Equals(other.Volume, Volume);
            }

            /// <summary>
            /// The unchecked block lets the multiply-and-add wrap around on overflow rather than
            /// throw.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    var hash = 2049903426;
                    hash = -1521134295*hash + EqualityComparer<int>.Default.GetHashCode(OrderID);
                    hash = -1521134295*hash + EqualityComparer<string>.Default.GetHashCode(CompanyName);
                    hash = -1521134295*hash + EqualityComparer<int>.Default.GetHashCode(ProductID);
                    hash = -1521134295*hash + EqualityComparer<string>.Default.GetHashCode(ProductName);
                    hash = -1521134295*hash + EqualityComparer<decimal?>.Default.GetHashCode(Freight);
                    hash = -1521134295*hash + EqualityComparer<DateTime?>.Default.GetHashCode(RequiredDate);
                    hash = -1521134295*hash + EqualityComparer<string>.Default.GetHashCode(SupplierName);
                    hash = -1521134295*hash + EqualityComparer<decimal>.Default.GetHashCode(UnitPrice);
                    hash = -1521134295*hash + EqualityComparer<short>.Default.GetHashCode(Volume);
                    return hash;
                }
            }
        }
    }
}
