using System.Configuration;
using System.Web;

namespace VALMEBEX.Server.Example
{
    /// <summary>
    /// Relays /proxy/... to the upstream server named by the "upstream" appSetting.
    /// </summary>
    public class ProxyHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            var upstream = ConfigurationManager.AppSettings["upstream"] ?? "http://127.0.0.1:8081";

            Proxy.Route(new HttpRequestWrapper(context.Request), new HttpResponseWrapper(context.Response),
                upstream + context.Request.PathInfo + context.Request.Url.Query);
        }
    }
}
