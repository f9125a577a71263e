// Stand-in for the Expand(lambda) overload of WCF Data Services 5.x's client, which no registry here
// serves: the framework's System.Data.Services.Client has only Expand(string), so the member path the
// lambda names is turned into that string path.
using System.Collections.Generic;
using System.Linq.Expressions;

namespace System.Data.Services.Client
{
    public static class DataServiceQueryExpandExtensions
    {
        /// <summary>
        /// o =&gt; o.Customer expands "Customer"; o =&gt; o.Product.Supplier expands "Product/Supplier".
        /// </summary>
        public static DataServiceQuery<TElement> Expand<TElement, TTarget>(this DataServiceQuery<TElement> query,
                                                                           Expression<Func<TElement, TTarget>> navigationPropertyAccessor)
        {
            var names = new List<string>();
            for (var member = navigationPropertyAccessor.Body as MemberExpression; member != null; member = member.Expression as MemberExpression)
                names.Insert(0, member.Member.Name);

            return query.Expand(string.Join("/", names));
        }
    }
}
