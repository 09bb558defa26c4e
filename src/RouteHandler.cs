using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Routing;

namespace VALMEBEX.Server
{
    public class RouteHandler : IRouteHandler
    {
        /// <summary>
        /// One RouteHandler belongs to one route, so Handler is shared by every request on that
        /// route.
        /// </summary>
        private Type HandlerType { get; set; }
        private Action<RequestContext> Callback { get; set; }
        private IHttpHandler Handler { get; set; }

        private RouteHandler(Type handlerType, Action<RequestContext> callback = null)
        {
            HandlerType = handlerType;
            Callback = callback;
        }

        #region IRouteHandler Members

        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            // An instance is reused only while it reports IsReusable. Otherwise each request
            // creates a new one through its parameterless constructor.
            // The local keeps this request's instance when another request replaces Handler.
            var handler = Handler;

            if (handler == null || !handler.IsReusable)
            {
                // Initialize new handler...
                Handler = handler = Activator.CreateInstance(HandlerType) as IHttpHandler;
            }

            // Perform any further request context modification...
            if (Callback != null)
                Callback(requestContext);

            return handler;
        }

        #endregion

        /// <summary>
        /// Adds the specified route and returns it.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="handlerType">Type of the handler.</param>
        /// <param name="wildcard">if set to <c>true</c> [wildcard].</param>
        /// <returns>The route.</returns>
        public static Route AddRoute(string url, Type handlerType, bool wildcard = false)
        {
            var routes = RouteTable.Routes;

            if (routes == null)
            {
                // Web.config shortcut handler throws exception after routes are read... don't reinitialize...
                return null;
            }

            // Prepare url
            url = url.Trim('/');

            // Create parts and values
            var urlParts = url.Split('/');
            // Each segment becomes a {partN} placeholder whose default is the literal text. For
            // "api/send" the route is "{part0}/{part1}" with part0=api and part1=send.
            var parts = new List<string>();
            var defaults = new RouteValueDictionary();

            for (var i = 0; i < urlParts.Length; i++)
            {
                var urlPart = urlParts[i];
                var name = String.Format("part{0}", i);
                parts.Add("{" + name + "}");
                defaults.Add(name, urlPart);
            }

            // Create new route for compile
            var routeUrl = String.Join("/", parts.ToArray());

            // The {*path} catch-all collects everything after the base segments into "path".
            if (wildcard)
                routeUrl += "/{*path}";

            var route = new Route(
                routeUrl,
                null,
                defaults,
                new RouteHandler(handlerType, (requestContext) =>
                {
                    if (wildcard)
                    {
                        // Rewrite the path, effectively redirecting the base URL and resource/querystring portions.
                        var path = requestContext.RouteData.Values["path"];
                        var querystring = requestContext.HttpContext.Request.Url.Query;

                        // For base "svc" and request "/svc/x/y?a=1", the path is rewritten to
                        // "~/svc" with path info "/x/y" and query "a=1" without the leading '?'.
                        requestContext.HttpContext.RewritePath("~/" + url, path == null ? null : ("/" + path), (String.IsNullOrEmpty(querystring)) ? null : querystring.Substring(1));
                    }
                })
            );

            // Routes match in the order they are added, so earlier, broader routes take
            // precedence.
            routes.Add(route);
            return route;
        }
    }
}
