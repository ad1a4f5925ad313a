/*
 * Adds paging helpers that wrap a query in a PagedList and get column display names in views whose
 * model is a paged list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Mvc;
using System.Web.Mvc.Html;

using Korzh.EasyQuery.Services;

namespace Korzh.EasyQuery.Mvc
{
    public static class PagingExtensions
    {
        public static IPagedList<T> ToPagedList<T>(this IQueryable<T> superset, int pageIndex, int pageSize)
        {
            return new PagedList<T>(superset, pageIndex, pageSize);
        }

        public static MvcHtmlString DisplayNameFor<TModel, TValue>(this HtmlHelper<IPagedList<TModel>> html, System.Linq.Expressions.Expression<Func<TModel, TValue>> expression)
        {
            // Reuses the framework's DisplayNameFor overload for enumerable models by viewing the
            // helper through that model type.
            var enumerable = html as HtmlHelper<IEnumerable<TModel>>;

            return DisplayNameExtensions.DisplayNameFor(enumerable, expression);
        }

    }
}
