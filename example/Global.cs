using System;
using System.Web;

namespace VALMEBEX.Server.Example
{
    /// <summary>
    /// The example application: registers the library's routes at start.
    /// </summary>
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            RouteHandler.AddRoute("postmessage", typeof(FrameHandler));
            RouteHandler.AddRoute("proxy", typeof(ProxyHandler), true);
        }
    }
}
