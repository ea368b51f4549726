/*
 * Wraps HttpWebRequest and HttpWebResponse behind the IHttpWebRequestFactory, IHttpWebRequest and
 * IHttpWebResponse interfaces that HttpConnection uses. Create passes the factory's redirect flag
 * into each request, and each request can still change it. GetResponse turns HTTP error statuses,
 * which HttpWebRequest reports as a WebException, back into ordinary responses, so callers branch
 * on StatusCode.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace Valdavik
{
    public class MicrosoftHttpWebRequestFactory : IHttpWebRequestFactory
    {
        /// <summary>
        /// Raises the process-wide default connection limit per server to 100 each time a factory
        /// is built, which affects every request in the process and not just this factory's.
        /// </summary>
        public MicrosoftHttpWebRequestFactory()
        {
            ServicePointManager.DefaultConnectionLimit = 100;
        }

        /// <summary>
        /// Defaults to false, so requests from this factory return 3xx responses instead of
        /// following them, unless a request sets its own flag.
        /// </summary>
        public bool FollowRedirectsAutomatically { get; set; }

        public IHttpWebRequest Create(string uri)
        {
            return new MicrosoftHttpWebRequest(uri, FollowRedirectsAutomatically);
        }

        public class MicrosoftHttpWebRequest : IHttpWebRequest
        {
            private HttpWebRequest request { get; set; }

            public MicrosoftHttpWebRequest(string uri, bool FollowRedirectsAutomatically)
            {
                this.request = (HttpWebRequest)WebRequest.Create(uri);
                this.request.AllowAutoRedirect = FollowRedirectsAutomatically;
            }

            public System.Net.DecompressionMethods AutomaticDecompression {
                get { return request.AutomaticDecompression; }
                set { request.AutomaticDecompression = value; }
            }

            public string ContentType {
                get { return request.ContentType; }
                set { request.ContentType = value; }
            }

            public void SetHeader(string headerName, string headerValue)
            {
                // This does not escape the headerName or headerValue, but only accepts plain strings.
                this.request.Headers.Add(headerName + ":" + headerValue);
            }

            public string Method {
                get { return request.Method; }
                set { request.Method = value; }
            }

            public Uri RequestUri { get { return request.RequestUri; } }

            public string UserAgent {
                get { return request.UserAgent; }
                set { request.UserAgent = value; }
            }

            public bool FollowRedirectsAutomatically {
                get { return request.AllowAutoRedirect; }
                set { request.AllowAutoRedirect = value; }
            }

            public Stream GetRequestStream()
            {
                return this.request.GetRequestStream();
            }

            /// <summary>
            /// A response of another status than success is returned as well, for the caller to check.
            /// </summary>
            public IHttpWebResponse GetResponse()
            {
                try
                {
                    return new MicrosoftHttpWebResponse((HttpWebResponse)this.request.GetResponse());
                }
                catch (WebException e) when (e.Response is HttpWebResponse)
                {
                    return new MicrosoftHttpWebResponse((HttpWebResponse)e.Response);
                }
            }
        }

        public class MicrosoftHttpWebResponse : IHttpWebResponse
        {
            private HttpWebResponse response { get; set; }

            public MicrosoftHttpWebResponse(HttpWebResponse response)
            {
                this.response = response;
            }

            public string GetHeader(string headerName)
            {
                return response.Headers[headerName];
            }

            public HttpStatusCode StatusCode {
                get { return response.StatusCode; }
            }

            public string RedirectUrl {
                get { var redirect = response.Headers[HttpResponseHeader.Location];
                      return redirect.Contains("://") ? redirect : new Uri(response.ResponseUri, redirect).ToString();
                }
            }

            public void Dispose()
            {
                // Closing releases the connection; callers wrap responses in using so this runs.
                response.Close();
            }

            public System.IO.Stream GetResponseStream()
            {
                return this.response.GetResponseStream();
            }
        }
    }
}
