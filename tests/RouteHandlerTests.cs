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

        static RouteData Match(FakeContext context, string path)
        {
            context.FakeRequest.AppPath = path;
            return RouteTable.Routes.GetRouteData(context);
        }

        [Fact]
        public void LiteralRouteSendsItsPathToTheHandler()
        {
            RouteHandler.AddRoute("/api/send/", typeof(SendHandler));
            var context = new FakeContext();

            var routeData = Match(context, "~/api/send");

            Assert.NotNull(routeData);
            Assert.IsType<SendHandler>(routeData.RouteHandler.GetHttpHandler(new RequestContext(context, routeData)));
            Assert.Null(Match(context, "~/api/other"));
        }
    }
}
