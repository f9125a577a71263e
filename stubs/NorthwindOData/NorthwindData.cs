// Part of the stand-in Northwind OData service (stubs/): a small slice of the Northwind data.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorthwindOData
{
    /// <summary>
    /// Orders with their details, customers, products and suppliers, joined by their keys.
    /// </summary>
    public static class NorthwindData
    {
        public static readonly IList<Entity> Orders = Build();

        private static IList<Entity> Build()
        {
            var exotic = Supplier(1, "Exotic Liquids");
            var cajun = Supplier(2, "New Orleans Cajun Delights");
            var tokyo = Supplier(4, "Tokyo Traders");
            var products = new[]
            {
                Product(1, "Chai", exotic), Product(2, "Chang", exotic), Product(4, "Chef Anton's Cajun Seasoning", cajun),
                Product(9, "Mishi Kobe Niku", tokyo), Product(10, "Ikura", tokyo)
            }.ToDictionary(p => (int)p["ProductID"]);
            var customers = new[]
            {
                Customer("VINET", "Vins et alcools Chevalier"), Customer("TOMSP", "Toms Spezialitäten"),
                Customer("HANAR", "Hanari Carnes")
            }.ToDictionary(c => (string)c["CustomerID"]);

            Func<int, string, DateTime?, decimal?, object[], Entity> order = (id, customer, required, freight, lines) =>
            {
                var o = new Entity("Orders", "Order", id.ToString(), "OrderID", id, "CustomerID", customer,
                                   "RequiredDate", required, "Freight", freight);
                o.Links["Customer"] = customers[customer];
                var details = new List<Entity>();
                for (var i = 0; i < lines.Length; i += 3)
                {
                    var productId = (int)lines[i];
                    var detail = new Entity("Order_Details", "Order_Detail", "OrderID=" + id + ",ProductID=" + productId,
                                            "OrderID", id, "ProductID", productId, "UnitPrice", (decimal)lines[i + 1],
                                            "Quantity", (short)(int)lines[i + 2]);
                    detail.Links["Product"] = products[productId];
                    details.Add(detail);
                }
                o.Links["Order_Details"] = details;
                return o;
            };

            // The public Northwind service holds 830 orders, while this list has seven, which is
            // enough for three pages at three orders a page.
            return new List<Entity>
            {
                order(10248, "VINET", new DateTime(1996, 8, 1), 32.38m, new object[] { 1, 14.00m, 12, 10, 9.80m, 10 }),
                order(10249, "TOMSP", new DateTime(1996, 8, 16), 11.61m, new object[] { 9, 18.60m, 9, 4, 42.40m, 40 }),
                order(10250, "HANAR", new DateTime(1996, 8, 5), 65.83m, new object[] { 2, 7.70m, 10 }),
                order(10251, "VINET", new DateTime(1996, 8, 5), 41.34m, new object[] { 1, 16.80m, 6, 2, 15.60m, 15, 10, 16.80m, 20 }),
                order(10252, "HANAR", null, 51.30m, new object[] { 4, 64.80m, 40 }),
                order(10253, "TOMSP", new DateTime(1996, 7, 24), null, new object[] { 9, 10.00m, 20, 2, 14.40m, 42 }),
                order(10254, "VINET", new DateTime(1996, 8, 8), 22.98m, new object[] { 10, 3.60m, 15 })
            };
        }

        private static Entity Supplier(int id, string companyName)
        {
            return new Entity("Suppliers", "Supplier", id.ToString(), "SupplierID", id, "CompanyName", companyName);
        }

        private static Entity Product(int id, string productName, Entity supplier)
        {
            var product = new Entity("Products", "Product", id.ToString(), "ProductID", id, "ProductName", productName,
                                     "SupplierID", supplier["SupplierID"]);
            product.Links["Supplier"] = supplier;
            return product;
        }

        private static Entity Customer(string id, string companyName)
        {
            return new Entity("Customers", "Customer", "'" + id + "'", "CustomerID", id, "CompanyName", companyName);
        }
    }
}
