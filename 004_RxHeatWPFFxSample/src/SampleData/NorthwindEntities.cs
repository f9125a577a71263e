/*
 * Maps the Northwind OData service's Orders feed onto classes for the WCF Data Services client.
 * The context is built on a service root, and Orders yields a fresh query over the Orders entity
 * set. Each DataServiceKey names the properties that identify an entity, two of them for an order
 * line. Navigation properties such as Customer, Order_Details, Product and Supplier stay null
 * unless the query expands them.
 */
#region using

using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Data.Services.Common;

#endregion

namespace RxHeat.WPF.FxSample.SampleData
{
    /// <summary>
    ///     The Northwind OData service's context, with the orders the window loads. The entity classes
    ///     hold only their keys and what the window reads, so the service's other properties are
    ///     ignored.
    /// </summary>
    public class NorthwindEntities : DataServiceContext
    {
        public NorthwindEntities(Uri serviceRoot)
            : base(serviceRoot)
        {
            // Without this, materializing an entry that carries a property these classes lack
            // throws instead of skipping it.
            IgnoreMissingProperties = true;
        }

        public DataServiceQuery<Order> Orders
        {
            get { return CreateQuery<Order>("Orders"); }
        }
    }

    [DataServiceKey("OrderID")]
    public class Order
    {
        public int OrderID { get; set; }
        public Customer Customer { get; set; }
        public List<Order_Detail> Order_Details { get; set; }
        public decimal? Freight { get; set; }
        public DateTime? RequiredDate { get; set; }
    }

    [DataServiceKey("OrderID", "ProductID")]
    public class Order_Detail
    {
        public int OrderID { get; set; }
        public int ProductID { get; set; }
        public Product Product { get; set; }
        public decimal UnitPrice { get; set; }
        public short Quantity { get; set; }
    }

    [DataServiceKey("CustomerID")]
    public class Customer
    {
        public string CustomerID { get; set; }
        public string CompanyName { get; set; }
    }

    [DataServiceKey("ProductID")]
    public class Product
    {
        public int ProductID { get; set; }
        public string ProductName { get; set; }
        public Supplier Supplier { get; set; }
    }

    [DataServiceKey("SupplierID")]
    public class Supplier
    {
        public int SupplierID { get; set; }
        public string CompanyName { get; set; }
    }
}
