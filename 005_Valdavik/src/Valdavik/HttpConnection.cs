using System;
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

        public static void SendPostRequest(string url, object data, HttpStatusCode expectedResponseStatus = HttpStatusCode.Accepted)
        {
            var state = UpdaterState.GetActiveState();
            var request = webRequestFactory.Create(url);
            request.Method = "POST";

            var apiKeyCombo = state.BusinessID + ":" + state.ApiKey;
            request.SetHeader("Authorization", "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(apiKeyCombo)));
            request.SetHeader("X-Request-Id", ConnectionId);
            request.UserAgent = UserAgent;
            request.AutomaticDecompression = DecompressionMethods.GZip;
            request.ContentType = "application/json";

            var requestStream = request.GetRequestStream();
            var serializer = new DataContractJsonSerializer(data.GetType());
            serializer.WriteObject(requestStream, data);
            requestStream.Close();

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
