using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace VALMEBEX.Server.Tests
{
    public class ProxyTests
    {
        /// <summary>
        /// An upstream server on 127.0.0.1 that answers one request and records what it saw.
        /// </summary>
        class Upstream
        {
            public readonly string Url;
            public string Method, Body;
            public NameValueCollection Headers;
            readonly Task Answered;

            public Upstream(int status, string header, string body)
            {
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
                free.Stop();

                var listener = new HttpListener();
                listener.Prefixes.Add(Url);
                listener.Start();
                Answered = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    Method = context.Request.HttpMethod;
                    Headers = context.Request.Headers;
                    Body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    context.Response.StatusCode = status;
                    context.Response.AddHeader("X-Upstream", header);
                    var data = Encoding.UTF8.GetBytes(body);
                    context.Response.ContentLength64 = data.Length;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                    listener.Close();
                });
            }

            public void Wait()
            {
                Answered.Wait(10000);
            }
        }

        [Fact]
        public void RouteRelaysRequestAndResponse()
        {
            var upstream = new Upstream(201, "yes", "pong");
            var request = new FakeRequest { Method = "POST", Body = new MemoryStream(Encoding.UTF8.GetBytes("x=1")) };
            request.HeaderValues["X-Custom"] = "custom";
            request.HeaderValues["User-Agent"] = "agent";
            var response = new FakeResponse();

            Proxy.Route(request, response, upstream.Url + "a?b=2");
            upstream.Wait();

            Assert.Equal("POST", upstream.Method);
            Assert.Equal("x=1", upstream.Body);
            Assert.Equal("custom", upstream.Headers["X-Custom"]);
            Assert.Equal("agent [VALMEBEX Proxy]", upstream.Headers["User-Agent"]);
            Assert.Equal("10.1.2.3", upstream.Headers["X-Forwarded-For"]);
            Assert.Equal(201, response.StatusCode);
            Assert.Equal("yes", response.Added["X-Upstream"]);
            Assert.Equal("pong", Encoding.UTF8.GetString(response.Body.ToArray()));
        }
    }
}
