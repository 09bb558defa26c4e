using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;

namespace VALMEBEX.Server
{
    /// <summary>
    /// Simple request/response proxy.
    /// </summary>
    public static class Proxy
    {
        /// <summary>
        /// Routes the specified request to the given URL and proxies the result to the response.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="response">The response.</param>
        /// <param name="url">The URL.</param>
        public static void Route(HttpRequestBase request, HttpResponseBase response, string url)
        {
            // Create proxy request
            var httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
            // Headers and method must be set before the body is written, because HttpWebRequest
            // locks its headers once the request stream is opened.
            CopyRequest(request, httpWebRequest);
            SendRequest(request, httpWebRequest);

            // GetResponse throws WebException for error statuses, and that exception propagates
            // out of Route.
            using (var httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse)
            {
                // Headers and status are copied before the body, because they cannot change once
                // output has been flushed.
                CopyResponse(httpWebResponse, response);
                SendResponse(httpWebResponse, response);
            }
        }

        /// <summary>
        /// Copies the specified request to populate the request headers on the out-bound request.
        /// </summary>
        /// <param name="requestIn">The in-bound request.</param>
        /// <param name="requestOut">The out-bound request.</param>
        public static void CopyRequest(HttpRequestBase requestIn, HttpWebRequest requestOut)
        {
            // Initialize so HTTP method is included in data sent upstream
            requestOut.Method = requestIn.HttpMethod;

            // Restricted headers must go through their typed properties. Setting them through the
            // Headers collection throws ArgumentException.
            foreach (var headerName in requestIn.Headers.AllKeys)
            {
                var headerValue = requestIn.Headers[headerName];

                if (headerName.Equals("Accept", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Add without validation (which is default)
                    requestOut.Accept = headerValue;
                }
                else if (headerName.Equals("Connection", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The Connection property rejects "keep-alive" and "close" as values, so those
                    // two are mapped onto KeepAlive.
                    if (headerValue.Equals("Keep-Alive", StringComparison.InvariantCultureIgnoreCase))
                    {
                        requestOut.KeepAlive = true;
                    }
                    else if (headerValue.Equals("Close", StringComparison.InvariantCultureIgnoreCase))
                    {
                        requestOut.KeepAlive = false;
                    }
                    else
                    {
                        requestOut.Connection = headerValue;
                    }
                }
                else if (headerName.Equals("Content-Length", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Will be added automatically below
                }
                else if (headerName.Equals("Content-Type", StringComparison.InvariantCultureIgnoreCase))
                {
                    requestOut.ContentType = headerValue;
                }
                else if (headerName.Equals("Expect", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The Expect property rejects "100-continue". HttpWebRequest sends that one
                    // itself when its ServicePoint's Expect100Continue is on.
                    if (!headerValue.Equals("100-continue", StringComparison.InvariantCultureIgnoreCase))
                        requestOut.Expect = headerValue;
                }
                else if (headerName.Equals("Host", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Http.SYS handles this, don't override!
                }
                else if (headerName.Equals("Date", StringComparison.InvariantCultureIgnoreCase))
                {
                    requestOut.Date = DateTime.Parse(headerValue, System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (headerName.Equals("If-Modified-Since", StringComparison.InvariantCultureIgnoreCase))
                {
                    requestOut.IfModifiedSince = DateTime.Parse(headerValue, System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (headerName.Equals("Range", StringComparison.InvariantCultureIgnoreCase))
                {
                    // AddRange takes one range at a time: "from-to", "from-" (a positive start) or
                    // "-length" (a negative suffix).
                    var range = headerValue.Split('=');

                    foreach (var bounds in range[1].Split(',').Select(part => part.Trim().Split('-')))
                    {
                        if (bounds[0].Length == 0)
                            requestOut.AddRange(range[0], -Int64.Parse(bounds[1]));
                        else if (bounds[1].Length == 0)
                            requestOut.AddRange(range[0], Int64.Parse(bounds[0]));
                        else
                            requestOut.AddRange(range[0], Int64.Parse(bounds[0]), Int64.Parse(bounds[1]));
                    }
                }
                else if (headerName.Equals("Referer", StringComparison.InvariantCultureIgnoreCase))
                {
                    requestOut.Referer = headerValue;
                }
                else if (headerName.Equals("Transfer-Encoding", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Chunked framing is turned on through SendChunked. The TransferEncoding
                    // property rejects "chunked" and takes other codings only after that.
                    requestOut.SendChunked = true;

                    if (headerValue.IndexOf("chunked", StringComparison.InvariantCultureIgnoreCase) < 0)
                        requestOut.TransferEncoding = headerValue;
                }
                else if (headerName.Equals("User-Agent", StringComparison.InvariantCultureIgnoreCase))
                {
                    requestOut.UserAgent = headerValue;
                }
                else
                {
                    // Headers not named above are copied verbatim, including any incoming
                    // X-Forwarded-For, which is overwritten below.
                    requestOut.Headers[headerName] = requestIn.Headers[headerName];
                }
            }

            requestOut.Accept = String.IsNullOrEmpty(requestOut.Accept) ? "*/*" : requestOut.Accept;
            // Trim avoids a leading space when there was no incoming agent, giving just "[VALMEBEX
            // Proxy]".
            requestOut.UserAgent = (requestOut.UserAgent + " [VALMEBEX Proxy]").Trim();

            // This replaces any forwarded chain rather than appending to it, so upstream sees only
            // the immediate client address.
            requestOut.Headers["X-Forwarded-For"] = requestIn.UserHostAddress;
        }

        /// <summary>
        /// Sends the specified in-bound request to the configured out-bound request.
        /// </summary>
        /// <param name="requestIn">The in-bound request.</param>
        /// <param name="requestOut">The out-bound request.</param>
        public static void SendRequest(HttpRequestBase requestIn, HttpWebRequest requestOut)
        {
            // A null buffer means no body is written. This matters because asking for a request
            // stream on GET throws ProtocolViolationException.
            byte[] requestData = null;

            // Read available input from the request stream (if present).
            if (requestIn.InputStream != null && requestIn.InputStream.Length > 0)
            {
                requestData = new byte[requestIn.InputStream.Length];
                requestIn.InputStream.Read(requestData, 0, requestData.Length);
            }

            // Send data
            SendRequestData(requestData, requestOut);
        }

        /// <summary>
        /// Sends the data to an out-bound request.
        /// </summary>
        /// <param name="requestData">The request data.</param>
        /// <param name="requestOut">The request out.</param>
        public static void SendRequestData(byte[] requestData, HttpWebRequest requestOut)
        {
            if (requestData != null)
            {
                // With buffering on by default, HttpWebRequest computes Content-Length from the
                // bytes written here.
                using (var outStream = requestOut.GetRequestStream())
                {
                    outStream.Write(requestData, 0, requestData.Length);
                }
            }
        }

        /// <summary>
        /// Copies the specified out-bound response headers to the configured in-bound response.
        /// </summary>
        /// <param name="responseIn">The in-bound response.</param>
        /// <param name="responseOut">The out-bound response.</param>
        public static void CopyResponse(HttpWebResponse responseIn, HttpResponseBase responseOut)
        {
            foreach (var headerName in responseIn.Headers.AllKeys)
            {
                var headerValue = responseIn.Headers[headerName];

                // Each header is tried on its own, so a header the response rejects is logged and
                // the rest still copy.
                try
                {
                    if (headerName.Equals("Cache-Control", StringComparison.InvariantCultureIgnoreCase))
                    {
                        responseOut.CacheControl = headerValue;
                    }
                    else if (headerName.Equals("Connection", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Let HTTP.sys manage connections (used when owning/writing to the raw response)
                    }
                    else if (headerName.Equals("Content-Length", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // HTTP.sys will manage this
                    }
                    else if (headerName.Equals("Content-Type", StringComparison.InvariantCultureIgnoreCase))
                    {
                        responseOut.ContentType = headerValue;
                    }
                    else if (headerName.Equals("Location", StringComparison.InvariantCultureIgnoreCase))
                    {
                        responseOut.RedirectLocation = headerValue;
                    }
                    else if (headerName.Equals("Transfer-Encoding", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The body is relayed whole and already unchunked, so HTTP.sys frames it
                    }
                    else
                    {
                        responseOut.AddHeader(headerName, headerValue);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Failed to copy header in response: " + headerName, ex);
                }
            }

            // Upstream status and description are relayed unchanged, including redirect codes that
            // go with Location.
            responseOut.StatusCode = (int)responseIn.StatusCode;
            responseOut.StatusDescription = responseIn.StatusDescription;
        }

        /// <summary>
        /// Sends the specified out-bound response as the in-bound response.
        /// </summary>
        /// <param name="responseIn">The in-bound response.</param>
        /// <param name="responseOut">The out-bound response.</param>
        public static void SendResponse(HttpWebResponse responseIn, HttpResponseBase responseOut)
        {
            // The whole upstream body is buffered in memory before any of it is written to the
            // client.
            byte[] responseData = null;

            // Read from internal response and write to out-bound response.
            using (Stream responseStream = responseIn.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                CopyTo(responseStream, ms);
                responseData = new byte[ms.Length];
                ms.Seek(0, SeekOrigin.Begin);
                ms.Read(responseData, 0, (int)ms.Length);
            }

            SendResponseData(responseData, responseOut);
        }

        /// <summary>
        /// Copies data from one stream to another. (Not included in .NET 3.0)
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="output">The output.</param>
        private static void CopyTo(Stream input, Stream output)
        {
            // 16 KB chunks. The loop ends only when Read returns 0 at end of stream.
            byte[] buffer = new byte[16 * 1024];
            int read;

            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Sends the data to an in-bound response.
        /// </summary>
        /// <param name="responseData">The response data.</param>
        /// <param name="responseOut">The response out.</param>
        public static void SendResponseData(byte[] responseData, HttpResponseBase responseOut)
        {
            // A null buffer or missing output stream writes nothing and leaves the status and
            // headers already set.
            if (responseData != null && responseOut.OutputStream != null)
            {
                responseOut.OutputStream.Write(responseData, 0, responseData.Length);
            }
        }
    }
}
