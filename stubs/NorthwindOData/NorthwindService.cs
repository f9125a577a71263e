// Part of the stand-in Northwind OData service (stubs/): the HTTP server and its OData v2 Atom feeds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace NorthwindOData
{
    /// <summary>
    /// Serves GET /Orders (or /Orders()) from NorthwindData, PageSize orders a page: every page but the
    /// last ends in a next link whose $skiptoken is the page's last OrderID. $expand names the
    /// navigation paths to write inline (Customer, Order_Details, Order_Details/Product,
    /// Order_Details/Product/Supplier); other query options are not served.
    /// </summary>
    public sealed class NorthwindService : IDisposable
    {
        public const int PageSize = 3;

        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace D = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        private static readonly XNamespace M = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
        private const string Related = "http://schemas.microsoft.com/ado/2007/08/dataservices/related/";

        private readonly HttpListener _listener = new HttpListener();

        public NorthwindService(int port)
        {
            BaseUri = new Uri("http://localhost:" + port + "/");
            _listener.Prefixes.Add(BaseUri.ToString());
        }

        public Uri BaseUri { get; private set; }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "Northwind OData stand-in" }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    // Closed: the service has stopped.
                    return;
                }
                using (var response = context.Response)
                {
                    var path = context.Request.Url.AbsolutePath.TrimEnd('/');
                    // Only the Orders set is served here, and every other path, $metadata
                    // included, answers 404; the public Northwind service serves its metadata
                    // document and all its entity sets.
                    if (context.Request.HttpMethod != "GET" || (path != "/Orders" && path != "/Orders()"))
                    {
                        response.StatusCode = 404;
                        continue;
                    }
                    var body = Encoding.UTF8.GetBytes(OrdersPage(context.Request.QueryString["$expand"],
                                                                 context.Request.QueryString["$skiptoken"])
                                                          .ToString(SaveOptions.DisableFormatting));
                    response.ContentType = "application/atom+xml;charset=utf-8";
                    response.AddHeader("DataServiceVersion", "2.0;");
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }

        private XElement OrdersPage(string expand, string skipToken)
        {
            var after = skipToken == null ? int.MinValue : int.Parse(skipToken, CultureInfo.InvariantCulture);
            // Query options other than $expand and $skiptoken, such as $filter, $top or $orderby,
            // are ignored here and the whole paged set is returned, whereas the public service
            // applies them.
            var remaining = NorthwindData.Orders.Where(o => (int)o["OrderID"] > after).OrderBy(o => (int)o["OrderID"]).ToList();
            var page = remaining.Take(PageSize).ToList();

            var feed = Feed("Orders", "Orders", page, Expansion.Parse(expand));
            feed.Add(new XAttribute(XNamespace.Xml + "base", BaseUri),
                     new XAttribute(XNamespace.Xmlns + "d", D),
                     new XAttribute(XNamespace.Xmlns + "m", M));
            if (remaining.Count > page.Count)
            {
                var next = BaseUri + "Orders()?" + (expand == null ? "" : "$expand=" + Uri.EscapeDataString(expand) + "&")
                           + "$skiptoken=" + page.Last()["OrderID"];
                feed.Add(new XElement(Atom + "link", new XAttribute("rel", "next"), new XAttribute("href", next)));
            }
            return feed;
        }

        private XElement Feed(string title, string href, IEnumerable<Entity> entities, Expansion expand)
        {
            return new XElement(Atom + "feed",
                                new XElement(Atom + "title", new XAttribute("type", "text"), title),
                                new XElement(Atom + "id", BaseUri + href),
                                new XElement(Atom + "updated", DateTime.UtcNow.ToString("o")),
                                new XElement(Atom + "link", new XAttribute("rel", "self"), new XAttribute("title", title), new XAttribute("href", href)),
                                entities.Select(e => Entry(e, expand)));
        }

        private XElement Entry(Entity entity, Expansion expand)
        {
            var href = entity.Set + "(" + entity.Key + ")";
            return new XElement(Atom + "entry",
                                new XElement(Atom + "id", BaseUri + href),
                                new XElement(Atom + "title", new XAttribute("type", "text")),
                                new XElement(Atom + "updated", DateTime.UtcNow.ToString("o")),
                                new XElement(Atom + "author", new XElement(Atom + "name")),
                                new XElement(Atom + "link", new XAttribute("rel", "edit"), new XAttribute("title", entity.Type), new XAttribute("href", href)),
                                entity.Links.Where(l => expand.ContainsKey(l.Key)).Select(l => InlineLink(href, l.Key, l.Value, expand[l.Key])),
                                new XElement(Atom + "category",
                                             new XAttribute("term", "NorthwindModel." + entity.Type),
                                             new XAttribute("scheme", "http://schemas.microsoft.com/ado/2007/08/dataservices/scheme")),
                                new XElement(Atom + "content", new XAttribute("type", "application/xml"),
                                             new XElement(M + "properties", entity.Properties.Select(Property))));
        }

        private XElement InlineLink(string parentHref, string name, object target, Expansion expand)
        {
            var href = parentHref + "/" + name;
            var many = target as IEnumerable<Entity>;
            return new XElement(Atom + "link",
                                new XAttribute("rel", Related + name),
                                new XAttribute("type", "application/atom+xml;type=" + (many == null ? "entry" : "feed")),
                                new XAttribute("title", name),
                                new XAttribute("href", href),
                                new XElement(M + "inline", many == null ? Entry((Entity)target, expand) : Feed(name, href, many, expand)));
        }

        private static XElement Property(KeyValuePair<string, object> property)
        {
            var value = property.Value;
            if (value == null)
                return new XElement(D + property.Key, new XAttribute(M + "null", "true"));
            if (value is string)
                return new XElement(D + property.Key, value);

            var type = value is int ? "Edm.Int32" : value is short ? "Edm.Int16" : value is decimal ? "Edm.Decimal" : "Edm.DateTime";
            var text = value is DateTime
                           ? ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)
                           : Convert.ToString(value, CultureInfo.InvariantCulture);
            return new XElement(D + property.Key, new XAttribute(M + "type", type), text);
        }

        /// <summary>
        /// The $expand paths as a tree: "Customer,Order_Details/Product" holds Customer and
        /// Order_Details, and Order_Details holds Product.
        /// </summary>
        private sealed class Expansion : Dictionary<string, Expansion>
        {
            public static Expansion Parse(string expand)
            {
                var root = new Expansion();
                foreach (var path in (expand ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var node = root;
                    foreach (var name in path.Trim().Split('/'))
                    {
                        Expansion child;
                        if (!node.TryGetValue(name, out child))
                            node[name] = child = new Expansion();
                        node = child;
                    }
                }
                return root;
            }
        }
    }
}
