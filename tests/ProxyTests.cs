/*
 * Tests Proxy.Route, CopyRequest and CopyResponse against a one-shot HttpListener upstream on the
 * loopback address, using the fake request and response. Upstream records the method, headers and
 * body it received and lets each test shape its answer. Wait blocks until that single exchange is
 * done, so checks on what upstream saw must come after it. The tests check that method, body and
 * headers are relayed, that User-Agent is extended and X-Forwarded-For added, that restricted
 * headers land on HttpWebRequest properties, and that response copying skips a rejected header and
 * leaves out Transfer-Encoding.
 */
using System;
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
            /// <summary>
            /// The listener prefix ends in "/", so a test appends a relative path such as "a?b=2".
            /// </summary>
            public readonly string Url;
            public string Method, Body;
            public NameValueCollection Headers;
            /// <summary>
            /// Completes once the single request has been answered and the listener closed.
            /// </summary>
            readonly Task Answered;

            public Upstream(Action<HttpListenerResponse> answer)
            {
                // Binding to port 0 lets the operating system pick a free port; the TcpListener is
                // stopped at once so HttpListener can take that port.
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
                free.Stop();

                var listener = new HttpListener();
                listener.Prefixes.Add(Url);
                listener.Start();
                Answered = Task.Run(() =>
                {
                    // Only one request is accepted; the listener is closed after it is answered.
                    var context = listener.GetContext();
                    Method = context.Request.HttpMethod;
                    Headers = context.Request.Headers;
                    Body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    answer(context.Response);
                    context.Response.Close();
                    listener.Close();
                });
            }

            public void Wait()
            {
                // Waits at most 10 seconds for the exchange to finish.
                Answered.Wait(10000);
            }
        }

        [Fact]
        public void RouteRelaysRequestAndResponse()
        {
            var upstream = new Upstream(answer =>
            {
                answer.StatusCode = 201;
                answer.AddHeader("X-Upstream", "yes");
                var data = Encoding.UTF8.GetBytes("pong");
                // Setting the length before writing sends a fixed-length body rather than a
                // chunked one.
                answer.ContentLength64 = data.Length;
                answer.OutputStream.Write(data, 0, data.Length);
            });
            var request = new FakeRequest { Method = "POST", Body = new MemoryStream(Encoding.UTF8.GetBytes("x=1")) };
            request.HeaderValues["X-Custom"] = "custom";
            request.HeaderValues["User-Agent"] = "agent";
            var response = new FakeResponse();

            // The target is the upstream root plus "a?b=2"; the response assertions below expect
            // Route to have copied the whole answer into response by the time it returns.
            Proxy.Route(request, response, upstream.Url + "a?b=2");
            upstream.Wait();

            Assert.Equal("POST", upstream.Method);
            Assert.Equal("x=1", upstream.Body);
            Assert.Equal("custom", upstream.Headers["X-Custom"]);
            // The original User-Agent is expected with " [VALMEBEX Proxy]" appended.
            Assert.Equal("agent [VALMEBEX Proxy]", upstream.Headers["User-Agent"]);
            // Carries FakeRequest's fixed client address.
            Assert.Equal("10.1.2.3", upstream.Headers["X-Forwarded-For"]);
            Assert.Equal(201, response.StatusCode);
            Assert.Equal("yes", response.Added["X-Upstream"]);
            Assert.Equal("pong", Encoding.UTF8.GetString(response.Body.ToArray()));
        }
    
        [Fact]
        public void CopyRequestSetsRestrictedHeadersThroughProperties()
        {
            var request = new FakeRequest();
            request.HeaderValues["Connection"] = "close";
            request.HeaderValues["Content-Type"] = "text/plain";
            request.HeaderValues["Referer"] = "http://localhost/from";
            request.HeaderValues["If-Modified-Since"] = "Sun, 06 Nov 1994 08:49:37 GMT";
            request.HeaderValues["Date"] = "Sun, 06 Nov 1994 08:49:37 GMT";
            request.HeaderValues["Range"] = "bytes=0-99,100-";
            request.HeaderValues["Expect"] = "100-continue";
            request.HeaderValues["Transfer-Encoding"] = "chunked";
            // This request is never sent; CopyRequest only fills in its properties.
            var requestOut = (HttpWebRequest)WebRequest.Create("http://127.0.0.1/");

            Proxy.CopyRequest(request, requestOut);

            Assert.False(requestOut.KeepAlive);
            Assert.Equal("*/*", requestOut.Accept);
            Assert.Equal("text/plain", requestOut.ContentType);
            Assert.Equal("http://localhost/from", requestOut.Referer);
            // The header value is GMT, so it is compared after converting to UTC.
            Assert.Equal(new DateTime(1994, 11, 6, 8, 49, 37), requestOut.IfModifiedSince.ToUniversalTime());
            // Both inputs carry the same timestamp, so Date must equal IfModifiedSince.
            Assert.Equal(requestOut.IfModifiedSince, requestOut.Date);
            Assert.Equal("bytes=0-99,100-", requestOut.Headers["Range"]);
            // "Transfer-Encoding: chunked" is expected to become SendChunked rather than a plain
            // header.
            Assert.True(requestOut.SendChunked);

            // A second call on the same requestOut shows that keep-alive sets KeepAlive back to
            // true, so CopyRequest overwrites the value instead of only clearing it.
            request.HeaderValues["Connection"] = "keep-alive";
            Proxy.CopyRequest(request, requestOut);
            Assert.True(requestOut.KeepAlive);
        }

        [Fact]
        public void CopyResponseCopiesHeadersPastARejectedOne()
        {
            var upstream = new Upstream(answer =>
            {
                answer.StatusCode = 302;
                answer.StatusDescription = "Moved";
                // FakeResponse.AddHeader throws on this name, and X-Other comes after it.
                answer.AddHeader("X-Rejected", "1");
                answer.ContentType = "text/plain";
                answer.RedirectLocation = "http://127.0.0.1/next";
                answer.AddHeader("X-Other", "2");
                // A chunked answer makes responseIn carry Transfer-Encoding, which the last
                // assertion expects not to be copied.
                answer.SendChunked = true;
            });
            var requestOut = (HttpWebRequest)WebRequest.Create(upstream.Url);
            // Without this, HttpWebRequest would follow the 302 and the test would see the
            // redirect target's response.
            requestOut.AllowAutoRedirect = false;
            var response = new FakeResponse();

            using (var responseIn = (HttpWebResponse)requestOut.GetResponse())
            {
                Proxy.CopyResponse(responseIn, response);
            }

            Assert.Equal(302, response.StatusCode);
            Assert.Equal("Moved", response.StatusDescription);
            Assert.Equal("text/plain", response.ContentType);
            Assert.Equal("http://127.0.0.1/next", response.RedirectLocation);
            Assert.Equal("2", response.Added["X-Other"]);
            // X-Rejected is absent because AddHeader threw, while the X-Other value above shows
            // that copying went on past it.
            Assert.Null(response.Added["X-Rejected"]);
            Assert.Null(response.Added["Transfer-Encoding"]);
        }
    }
}
