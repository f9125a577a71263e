// Stand-in for the public Northwind OData service (services.odata.org), which these machines can't
// reach: a small console program that serves a handful of Northwind orders as an OData v2 Atom feed,
// with server-driven paging and inline expansions, on localhost only.
using System;
using System.Threading;

namespace NorthwindOData
{
    public static class Program
    {
        /// <summary>
        /// NorthwindOData.exe PORT: serves http://localhost:PORT/Orders until the process is ended.
        /// </summary>
        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: NorthwindOData.exe PORT");
                return 2;
            }

            using (var service = new NorthwindService(port))
            {
                service.Start();
                Console.WriteLine("Northwind OData stand-in: {0}Orders", service.BaseUri);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
