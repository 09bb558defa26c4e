/*
 * Tests RouteHandler.AddRoute through the global RouteTable using FakeContext. A literal route
 * matches only its own path and yields the named handler type. A wildcard route rewrites the path
 * into base path, remaining path info and query. Handler instances are shared only when IsReusable
 * is true. Routes go into the static RouteTable.Routes, so they stay registered for later tests in
 * the same process.
 */
using System;
using System.Web;
using System.Web.Routing;
using Xunit;

namespace VALMEBEX.Server.Tests
{
    public class RouteHandlerTests
    {
        class SendHandler : IHttpHandler
        {
            public bool IsReusable { get { return false; } }
            public void ProcessRequest(HttpContext context) { }
        }

        class ReusableHandler : IHttpHandler
        {
            public bool IsReusable { get { return true; } }
            public void ProcessRequest(HttpContext context) { }
        }

        /// <summary>
        /// Runs another request while this one's path is being rewritten.
        /// </summary>
        class OverlappingContext : FakeContext
        {
            public Action Meanwhile;
            /// <summary>
            /// Runs Meanwhile instead of recording, so a second GetHttpHandler call on the same
            /// route starts while the first is still inside its rewrite.
            /// </summary>
            public override void RewritePath(string filePath, string pathInfo, string queryString) { Meanwhile(); }
        }

        static RouteData Match(FakeContext context, string path)
        {
            // Routing matches on the app-relative path, so setting AppPath is enough to select a
            // route.
            context.FakeRequest.AppPath = path;
            return RouteTable.Routes.GetRouteData(context);
        }

        [Fact]
        public void LiteralRouteSendsItsPathToTheHandler()
        {
            // The route name has leading and trailing slashes, yet "~/api/send" is expected to
            // match.
            RouteHandler.AddRoute("/api/send/", typeof(SendHandler));
            var context = new FakeContext();

            var routeData = Match(context, "~/api/send");

            Assert.NotNull(routeData);
            Assert.IsType<SendHandler>(routeData.RouteHandler.GetHttpHandler(new RequestContext(context, routeData)));
            Assert.Null(Match(context, "~/api/other"));
        }
    
        [Fact]
        public void WildcardRouteRewritesThePath()
        {
            RouteHandler.AddRoute("svc", typeof(SendHandler), true);
            var context = new FakeContext();
            context.FakeRequest.Address = new Uri("http://localhost/svc/x/y?a=1");

            var routeData = Match(context, "~/svc/x/y");
            routeData.RouteHandler.GetHttpHandler(new RequestContext(context, routeData));

            // File path "~/svc", remaining path "/x/y", and the query without its "?".
            Assert.Equal(new[] { "~/svc", "/x/y", "a=1" }, context.Rewritten);
        }

        [Fact]
        public void OnlyReusableHandlersAreHandedOutAgain()
        {
            var context = new RequestContext(new FakeContext(), new RouteData());
            var reusable = RouteHandler.AddRoute("reusable", typeof(ReusableHandler)).RouteHandler;
            var single = RouteHandler.AddRoute("single", typeof(SendHandler)).RouteHandler;

            // ReusableHandler reports IsReusable true, so both calls must return the same
            // instance.
            Assert.Same(reusable.GetHttpHandler(context), reusable.GetHttpHandler(context));
            Assert.NotSame(single.GetHttpHandler(context), single.GetHttpHandler(context));

            var overlapped = RouteHandler.AddRoute("overlapped", typeof(SendHandler), true).RouteHandler;
            IHttpHandler second = null;
            var overlapping = new OverlappingContext { Meanwhile = () => second = overlapped.GetHttpHandler(context) };
            // The call made during the rewrite must get a different instance from the outer call.
            Assert.NotSame(overlapped.GetHttpHandler(new RequestContext(overlapping, new RouteData())), second);
        }
    }
}
