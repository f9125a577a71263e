/*
 * Runs RxHeat.OData's paged observables, the context's ToObservable extension and
 * ODataObservableResults, against NorthwindService. Each test starts its own server on a port that
 * FreePort picks. The static constructor routes every TraceManager listener to a TraceRecorder
 * kept per key in Tracers, so a test can afterwards read what a class traced. Blocking waits are
 * bounded by Wait, so a lost notification fails a test instead of hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Data.Services.Common;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using NorthwindOData;
using RxHeat.Tests;
using RxHeat.Tracing;
using Xunit;

namespace RxHeat.OData.Tests
{
    /// <summary>
    /// RxHeat.OData against the stand-in Northwind service, started on a free localhost port.
    /// </summary>
    public class ODataTests
    {
        /// <summary>
        /// Expanding the deepest path also brings its parents inline, so this one option gives
        /// Customer, Order_Details, Product and Supplier.
        /// </summary>
        private const string ExpandAll = "Customer,Order_Details/Product/Supplier";
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
        private static readonly ConcurrentDictionary<string, TraceRecorder> Tracers = new ConcurrentDictionary<string, TraceRecorder>();
        /// <summary>
        /// The orders are listed in ascending order, the same order the service pages them in, so
        /// this is the expected sequence, 10248 to 10254.
        /// </summary>
        private static readonly int[] AllOrderIds = NorthwindData.Orders.Select(o => (int)o["OrderID"]).ToArray();

        static ODataTests()
        {
            // Runs once, before the first test of the class, so tracers that RxHeat asks for
            // afterwards land in Tracers.
            TraceManager.AssignTraceListenerFactory(key => Tracers.GetOrAdd(key, k => new TraceRecorder()));
        }

        [Fact]
        public void Every_order_of_every_page_arrives_with_its_expansions()
        {
            using (var service = Start())
            using (var loop = new EventLoopScheduler())
            {
                // The feed carries Freight, RequiredDate, Quantity and SupplierID, which the
                // classes below lack; this flag lets the client skip them.
                var context = new DataServiceContext(service.BaseUri) { IgnoreMissingProperties = true };
                var query = context.CreateQuery<Order>("Orders").Expand(ExpandAll);

                // Seven orders at three a page take three requests (3 + 3 + 1), and ToList yields
                // only once the observable completes, so both entry points must follow the next
                // links to the end.
                var viaExtension = context.ToObservable(query, loop).ToList().Timeout(Wait).Wait();
                var viaClass = new ODataObservableResults<Order>(query, context, loop).ToList().Timeout(Wait).Wait();

                Assert.Equal(AllOrderIds, viaExtension.Select(o => o.OrderID));
                Assert.Equal(AllOrderIds, viaClass.Select(o => o.OrderID));
                // 10251 opens the second page, so its inline customer, lines and supplier show
                // that the next link kept $expand.
                var order = viaExtension.Single(o => o.OrderID == 10251);
                Assert.Equal("Vins et alcools Chevalier", order.Customer.CompanyName);
                Assert.Equal(new[] { 1, 2, 10 }, order.Order_Details.Select(d => d.ProductID));
                Assert.Equal(15.60m, order.Order_Details[1].UnitPrice);
                Assert.Equal("Ikura", order.Order_Details[2].Product.ProductName);
                Assert.Equal("Tokyo Traders", order.Order_Details[2].Product.Supplier.CompanyName);
            }
        }

        [Fact]
        public void Disposing_the_subscription_stops_the_paging()
        {
            using (var service = Start())
            using (var loop = new EventLoopScheduler())
            using (var first = new ManualResetEventSlim())
            using (var disposed = new ManualResetEventSlim())
            {
                var context = new DataServiceContext(service.BaseUri) { IgnoreMissingProperties = true };
                var received = 0;
                var completed = false;

                var subscription = context.ToObservable(context.CreateQuery<Order>("Orders"), loop)
                                          .Subscribe(o =>
                                          {
                                              // Only the first order holds the loop thread, and it
                                              // holds it until the test has disposed, so the rest
                                              // of the page cannot be delivered before Dispose
                                              // runs.
                                              if (Interlocked.Increment(ref received) == 1)
                                              {
                                                  first.Set();
                                                  disposed.Wait(Wait);
                                              }
                                          }, () => completed = true);
                Assert.True(first.Wait(Wait));
                subscription.Dispose();
                disposed.Set();
                Thread.Sleep(500);

                // Orders of the first page that were already queued may still arrive, but an order
                // from page two would push the count past PageSize.
                Assert.InRange(received, 1, NorthwindService.PageSize);
                Assert.False(completed);
            }
        }

        [Fact]
        public void A_failing_first_request_is_traced_to_the_class_tracer_and_handed_to_OnError()
        {
            using (var loop = new EventLoopScheduler())
            {
                // FreePort returns a port that nothing listens on, so the first request cannot
                // connect.
                var context = new DataServiceContext(new Uri("http://localhost:" + FreePort() + "/"));
                var notifications = 0;
                Exception error = null;

                var handle = new ODataObservableResults<Order>(context.CreateQuery<Order>("Orders"), context, loop)
                    .Subscribe(Observer.Create<Order>(o => notifications++, ex => { notifications++; error = ex; }, () => notifications++));
                Thread.Sleep(200);

                // The test requires Subscribe to return Disposable.Empty once the first request
                // fails, and exactly one notification, the OnError; the counter catches a stray
                // OnNext or OnCompleted within the 200 ms.
                Assert.Same(Disposable.Empty, handle);
                Assert.Equal(1, notifications);
                // The key is DescribeType's form of ODataObservableResults<Order>, as tested in
                // CoreTests: the backtick arity, then the argument names in angle brackets.
                var tracer = Tracers["ODataObservableResults`1<Order>"];
                Assert.Same(error, Assert.Single(tracer.Errors));
                Assert.Single(tracer.With("ODataObservableResults`1<Order>", "Error during executing"));
            }
        }

        [Fact]
        public void A_failing_later_page_ends_with_OnError_after_the_pages_delivered()
        {
            using (var service = Start())
            using (var loop = new EventLoopScheduler())
            using (var ended = new ManualResetEventSlim())
            {
                var context = new DataServiceContext(service.BaseUri) { IgnoreMissingProperties = true };
                var received = new List<int>();
                Exception error = null;

                context.ToObservable(context.CreateQuery<Order>("Orders"), loop)
                       .Subscribe(o =>
                       {
                           received.Add(o.OrderID);
                           // The first page is read: the next request finds no server.
                           if (received.Count == NorthwindService.PageSize)
                               service.Dispose();
                       }, ex => { error = ex; ended.Set(); }, ended.Set);

                // ended is set by OnError and OnCompleted alike, and NotNull tells which of the
                // two ended the sequence.
                Assert.True(ended.Wait(Wait));
                Assert.NotNull(error);
                // Exactly the first page arrives, 10248 to 10250, and nothing follows the failure.
                Assert.Equal(AllOrderIds.Take(NorthwindService.PageSize), received);
            }
        }

        private static NorthwindService Start()
        {
            var service = new NorthwindService(FreePort());
            service.Start();
            return service;
        }

        /// <summary>
        /// Binding port 0 makes the OS choose an unused loopback port, which is then released for
        /// the caller to bind.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }

    public class Order
    {
        public int OrderID { get; set; }
        public Customer Customer { get; set; }
        public List<Order_Detail> Order_Details { get; set; }
    }

    /// <summary>
    /// The composite key needs the attribute; the other classes' keys follow the client's naming
    /// convention, a property named ID or the type name plus ID.
    /// </summary>
    [DataServiceKey("OrderID", "ProductID")]
    public class Order_Detail
    {
        public int OrderID { get; set; }
        public int ProductID { get; set; }
        public decimal UnitPrice { get; set; }
        public Product Product { get; set; }
    }

    public class Customer
    {
        public string CustomerID { get; set; }
        public string CompanyName { get; set; }
    }

    public class Product
    {
        public int ProductID { get; set; }
        public string ProductName { get; set; }
        public Supplier Supplier { get; set; }
    }

    public class Supplier
    {
        public int SupplierID { get; set; }
        public string CompanyName { get; set; }
    }
}
