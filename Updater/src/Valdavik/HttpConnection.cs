/*
 * Sends authenticated JSON posts, fetches a plain-text hash, and downloads update packages over
 * HTTP through a replaceable request factory. Every request is built by webRequestFactory, so that
 * static field decides the transport, and the shared ConnectionId and UserAgent are stamped on
 * requests. SendPostRequest and RequestUpdate read credentials, URLs and the saved ETag from
 * UpdaterState's active state. RequestUpdate also writes the ETag and the redirect target back and
 * saves them. Non-success responses come back as response objects rather than exceptions, so each
 * method checks the status itself and throws a WebException that carries the status and the body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Valdavik
{
    public static class HttpConnection
    {
        /// <summary>
        /// Static and public so that another IHttpWebRequestFactory can be put in place; this
        /// factory's redirect flag starts false, which is why RequestUpdate handles 301 and 302
        /// itself.
        /// </summary>
        public static IHttpWebRequestFactory webRequestFactory = new MicrosoftHttpWebRequestFactory();

        /// <summary>
        /// Unique ID for this connection, used to correlate requests with responses when debugging connections.
        /// </summary>
        public static string ConnectionId { get; private set; } = Guid.NewGuid().ToString("N").Substring(0, 20);

        /// <summary>
        /// The user-agent becomes "Updater x.x.x.x".
        /// </summary>
        public static string UserAgent
        {
            get { return "Updater " + Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        /// <summary>
        /// Serializes data as JSON and posts it, then throws a WebException holding the response
        /// body unless the status equals expectedResponseStatus exactly. Any other success code
        /// also throws, such as 200 when 202 is expected. Logger calls it with 200.
        /// </summary>
        public static void SendPostRequest(string url, object data, HttpStatusCode expectedResponseStatus = HttpStatusCode.Accepted)
        {
            var state = UpdaterState.GetActiveState();
            var request = webRequestFactory.Create(url);
            request.Method = "POST";

            // Basic auth of "BusinessID:ApiKey", base64-encoded from the bytes of the system
            // default code page.
            var apiKeyCombo = state.BusinessID + ":" + state.ApiKey;
            request.SetHeader("Authorization", "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(apiKeyCombo)));
            request.SetHeader("X-Request-Id", ConnectionId);
            request.UserAgent = UserAgent;
            request.AutomaticDecompression = DecompressionMethods.GZip;
            request.ContentType = "application/json";

            using (var requestStream = request.GetRequestStream())
            {
                // The serializer uses the runtime type, so the DataContract attributes on that
                // type, such as those on LogMessage, shape the JSON; the using block closes the
                // request stream before GetResponse is called.
                var serializer = new DataContractJsonSerializer(data.GetType());
                serializer.WriteObject(requestStream, data);
            }

            using (var response = request.GetResponse())
            {
                var status = response.StatusCode;
                if (status == expectedResponseStatus)
                    return;

                var body = new StreamReader(response.GetResponseStream()).ReadToEnd();
                var err = $"Upload server responded with {status}: {body}";
                throw new WebException(err);
            }
        }

        /// <summary>
        /// Result of RequestUpdate. FileName is set only on 200 and stays null on 304, which is the
        /// case the setup verification checks for.
        /// </summary>
        public struct UpdateResult
        {
            public UpdateResult(HttpStatusCode status, string fileName, string etag)
            {
                Status = status;
                FileName = fileName;
                ETag = etag;
            }

            public bool DownloadedUpdate => Status == HttpStatusCode.OK;

            public HttpStatusCode Status { get; private set; }

            public string FileName { get; private set; }

            public string ETag { get; private set; }
        }

        /// <summary>
        /// Downloads a short text body, letting the request follow redirects itself, and returns it
        /// untrimmed; the Updater trims it before comparing hashes. Any status other than 200
        /// throws.
        /// </summary>
        public static string RequestHash(string url)
        {
            var webRequest = webRequestFactory.Create(url);
            webRequest.Method = "GET";
            webRequest.UserAgent = UserAgent;
            webRequest.AutomaticDecompression = DecompressionMethods.GZip;
            webRequest.ContentType = "text/plain";
            webRequest.FollowRedirectsAutomatically = true;

            using (var response = webRequest.GetResponse())
            {
                var status = response.StatusCode;
                // The body is read before the status check so the error message can include it.
                var body = new StreamReader(response.GetResponseStream()).ReadToEnd();

                // Stop now if the response is anything but 200 OK
                if (status != HttpStatusCode.OK)
                {
                    var err = $"Updater server responded with {status}: {body}";
                    throw new WebException(err);
                }
                return body;
            }
        }

        /// <summary>
        /// Asks for the update at the state's StartingUrl, following redirects as the request factory
        /// does not: at most 20, and never from HTTPS to HTTP. 200 saves the update to a file, 304 means
        /// the saved ETag is current. An update request keeps the new ETag, and the last URL that
        /// redirected as the new StartingUrl; a verification request sends no ETag and saves nothing.
        /// </summary>
        public static UpdateResult RequestUpdate(bool isVerificationRequest = false)
        {
            var state = UpdaterState.GetActiveState();
            var url = new Uri(state.StartingUrl);
            var redirectingUrls = new List<Uri>();
            while (true)
            {
                var webRequest = webRequestFactory.Create(url.ToString());
                webRequest.Method = "GET";
                webRequest.UserAgent = UserAgent;
                webRequest.AutomaticDecompression = DecompressionMethods.GZip;
                if (!isVerificationRequest && !string.IsNullOrEmpty(state.LastETag))
                    webRequest.SetHeader("If-None-Match", state.LastETag);

                using (var response = webRequest.GetResponse())
                {
                    var status = response.StatusCode;
                    // Only 301 and 302 are followed here; other redirect codes such as 307 fall
                    // into the error branch below.
                    if (status == HttpStatusCode.MovedPermanently || status == HttpStatusCode.Found)
                    {
                        // The list holds one URL per redirect already taken, so the 21st redirect
                        // throws, which means at most 20 are followed.
                        if (redirectingUrls.Count >= 20)
                            throw new WebException("Exceeded max number of redirects.  Last redirect pointed to: " + response.RedirectUrl);
                        // RedirectUrl has already resolved a relative Location against the URL of
                        // the response.
                        var redirectUrl = new Uri(response.RedirectUrl);
                        if (url.Scheme == Uri.UriSchemeHttps && redirectUrl.Scheme != Uri.UriSchemeHttps)
                            throw new WebException("Refusing redirect from HTTPS to non-HTTPS URL: " + redirectUrl);
                        // Example: A redirects to B, B redirects to C, and C answers 200. The list
                        // ends as [A, B], and B becomes the new StartingUrl.
                        redirectingUrls.Add(url);
                        url = redirectUrl;
                        continue;
                    }

                    string fileName = null;
                    if (status == HttpStatusCode.OK)
                    {
                        // Named after the last path segment of the final URL, so /pkg/client.msi
                        // is saved as client.msi in the temp folder.
                        fileName = SetupDownloadPath(url.AbsolutePath);
                        using (var file = File.Create(fileName))
                            response.GetResponseStream().CopyTo(file);
                    }
                    else if (status != HttpStatusCode.NotModified)
                    {
                        var body = new StreamReader(response.GetResponseStream()).ReadToEnd();
                        throw new WebException($"Update server responded with {status}: {body}");
                    }

                    // On 304 the ETag is returned but not stored, so LastETag keeps the value from
                    // the last 200.
                    var etag = response.GetHeader("ETag");
                    if (!isVerificationRequest)
                    {
                        if (status == HttpStatusCode.OK)
                            state.LastETag = etag;
                        if (redirectingUrls.Count > 0)
                            state.StartingUrl = redirectingUrls.Last().AbsoluteUri;
                        // Reached by every non-verification request that gets 200 or 304, so the
                        // state is saved whether or not anything changed.
                        state.SaveOnUpdate();
                    }
                    return new UpdateResult(status, fileName, etag);
                }
            }
        }

        private static readonly byte[] expectedCertHash = { 103, 53, 17, 121, 17, 234, 119, 247, 187, 91, 63, 133, 177, 185, 91, 12, 27, 89, 79, 103 };

        private static byte[] serverCertHash { get; set; }

        private static bool VerifyServerCert(object sender, X509Certificate cert, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            serverCertHash = cert.GetCertHash();

            expectedCertHash.SequenceEqual(serverCertHash);

            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        private static string SetupDownloadPath(string downloadUrl)
        {
            var fileName = Path.GetFileName(downloadUrl);
            var uploadClientTempFolder = Path.Combine(Path.GetTempPath(), "Valdavik");
            var fullFilePath = Path.Combine(uploadClientTempFolder, fileName);
            if (!Directory.Exists(uploadClientTempFolder))
                Directory.CreateDirectory(uploadClientTempFolder);
            if (File.Exists(fullFilePath))
                File.Delete(fullFilePath);
            return fullFilePath;
        }
    }
}
