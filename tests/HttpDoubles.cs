/*
 * Subclasses of HttpRequestBase, HttpResponseBase and HttpContextBase with fixed or field-backed
 * members that tests hand to Proxy and the route table in place of a live host. A test sets the
 * public fields that the library reads (method, app path, address, headers, body) and reads back
 * what it wrote (status, added headers, body, rewritten path).
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Web;

namespace VALMEBEX.Server.Tests
{
    /// <summary>
    /// Test doubles of the request, response and context that the host hands to the library.
    /// </summary>
    class FakeRequest : HttpRequestBase
    {
        public string Method = "GET";
        public string AppPath = "~/";
        public Uri Address = new Uri("http://localhost/");
        public NameValueCollection HeaderValues = new NameValueCollection();
        public Stream Body = new MemoryStream();

        public override string HttpMethod { get { return Method; } }
        public override string AppRelativeCurrentExecutionFilePath { get { return AppPath; } }
        /// <summary>
        /// Always empty, so routing and proxy tests depend only on AppPath and Address.
        /// </summary>
        public override string PathInfo { get { return ""; } }
        public override Uri Url { get { return Address; } }
        public override NameValueCollection Headers { get { return HeaderValues; } }
        public override Stream InputStream { get { return Body; } }
        /// <summary>
        /// Fixed client address, which the proxy relay test expects to see in X-Forwarded-For.
        /// </summary>
        public override string UserHostAddress { get { return "10.1.2.3"; } }
    }

    class FakeResponse : HttpResponseBase
    {
        public NameValueCollection Added = new NameValueCollection();
        public MemoryStream Body = new MemoryStream();

        public override int StatusCode { get; set; }
        public override string StatusDescription { get; set; }
        public override string ContentType { get; set; }
        public override string CacheControl { get; set; }
        public override string RedirectLocation { get; set; }
        public override Stream OutputStream { get { return Body; } }

        public override void AddHeader(string name, string value)
        {
            // Throwing here lets the response-copy test check that one failing header does not
            // stop the later ones.
            if (name == "X-Rejected")
                throw new HttpException("Rejected header.");
            Added[name] = value;
        }
    }

    class FakeContext : HttpContextBase
    {
        public FakeRequest FakeRequest = new FakeRequest();
        public string[] Rewritten;

        public override HttpRequestBase Request { get { return FakeRequest; } }

        public override void RewritePath(string filePath, string pathInfo, string queryString)
        {
            // Keeps the three arguments in call order so a test can compare them with a single
            // array.
            Rewritten = new[] { filePath, pathInfo, queryString };
        }
    }
}
