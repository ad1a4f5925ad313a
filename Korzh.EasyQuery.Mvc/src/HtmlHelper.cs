/*
 * Renders placeholder elements for list views: a nav element holding paging state in data
 * attributes, and a div whose attributes the caller can extend.
 */
using System.Collections.Generic;
using System.Web.Routing;
using System.Web.Mvc;
using Korzh.EasyQuery.Services;

namespace Korzh.EasyQuery.Mvc
{
    public static class HtmlHelper
    {
        public static MvcHtmlString PageNavigator(this System.Web.Mvc.HtmlHelper html, IPaging paging)
        {
            var div = new TagBuilder("nav");

            div.Attributes["id"] = "PageNavigator";
            // Both values are read from the IPaging source at render time; the nav element gets
            // these attributes and no inner content.
            div.Attributes["data-pageIndex"] = paging.PageIndex.ToString();
            div.Attributes["data-pageCount"] = paging.PageCount.ToString();

            return MvcHtmlString.Create(div.ToString());
        }

        public static MvcHtmlString FilterBar(this System.Web.Mvc.HtmlHelper html, object htmlAttributes = null)
        {
            var div = new TagBuilder("div");

            div.Attributes["id"] = "FilterBar";

            if (htmlAttributes != null)
            {
                // RouteValueDictionary turns the object's properties into name/value pairs, and
                // MergeAttributes keeps existing keys by default, so an id passed here leaves
                // FilterBar in place.
                div.MergeAttributes(
                    (IDictionary<string, object>)new RouteValueDictionary(htmlAttributes)
                );
            }

            return MvcHtmlString.Create(div.ToString());
        }

    }
}
