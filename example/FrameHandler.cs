/*
 * Answers each request with PostMessage.Frame as text/html; IsReusable returns true, so the host
 * may reuse one instance across requests.
 */
using System.Web;

namespace VALMEBEX.Server.Example
{
    /// <summary>
    /// Serves the postMessage frame.
    /// </summary>
    public class FrameHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/html";
            context.Response.Write(PostMessage.Frame);
        }
    }
}
