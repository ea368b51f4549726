using System;
using System.Net;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;

namespace Valdavik
{
    public class Updater
    {
        public static IHttpWebRequestFactory webRequestFactory = new ChilkatHttpWebRequestFactory() { FollowRedirectsAutomatically = false };

        public static UpdaterState updaterState = new UpdaterState();

        static int Main(string[] args)
        {
            ClientState.InitializeNewActiveState();
            HttpConnection.SetUserAgentApp("Updater");

            try
            {
                RunUpdate();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message + ex.StackTrace);
                return 1;
            }

            return 0;
        }

        static void RunUpdate()
        {
            Logger.Log("Running hourly Updater check.");

            string fileName;
            bool updateAvailable = RequestUpdateFrom(new Uri(updaterState.StartingUrl), out fileName);
            if (updateAvailable)
            {
                Logger.Log("Update downloaded, starting installer.");
                LaunchNewInstallerProcess(fileName);
                Logger.Log("Launched installer; wait for next upload to verify successful installation.");
                updaterState.Save();
            }
            else
            {
                Logger.Log("No updates available.");
                updaterState.Save();
            }

            Logger.Log("Updater completed successfully.");
        }

        // Makes one or more web requests. Will automatically update
        //  the Starting URL to the web request's final URL.
        // Returns true if an update was found and downloaded.
        // Modifies out filename to the full path of the downloaded
        //  Update.
        // Will throw an exception if anything goes wrong.
        static bool RequestUpdateFrom(Uri url, out string fileName)
        {
            var redirectionUrls = new List<Uri>();

            bool updateAvailable =
                   (RequestUpdateFrom(url, redirectionUrls, out fileName) == HttpStatusCode.OK);

            if (redirectionUrls.Count > 0) {
                updaterState.StartingUrl = redirectionUrls.Last().AbsoluteUri;
            }

            return updateAvailable;
        }

        // Makes one or more web requests. Handles recursive behavior to finish
        //  the download of a new updater if there is one available.
        // Returns a not-modified if the ETag matches, which is most of the time.
        // Returns an OK if there was an update to download, which the caller
        //  then hands to an installer process.
        static HttpStatusCode RequestUpdateFrom(Uri url, List<Uri> redirectingUrls, out string fileName)
        {
            // Create and initialize the web request for the updater
            var webRequest = webRequestFactory.Create(url.ToString());
            webRequest.Method = "GET";
            webRequest.AutomaticDecompression = DecompressionMethods.GZip;
            webRequest.SetHeader("If-None-Match", updaterState.LastETag);

            using (var response = webRequest.GetResponse()) {
                var httpStatus = response.StatusCode;
                var responseStream = response.GetResponseStream();

                if (httpStatus == HttpStatusCode.OK) { // If the URL has a new installer, download and save it
                    fileName = SetupFilePath(Path.GetFileName(url.AbsolutePath));
                    using (var writer = new FileStream(fileName, FileMode.CreateNew)) {
                        responseStream.CopyTo(writer);
                    }

                    // Save ETag for next HTTP get request
                    updaterState.LastETag = response.GetHeader("ETag");

                    return httpStatus;
                } else if (httpStatus == HttpStatusCode.NotModified) { // No new updater, no new download required
                    fileName = String.Empty;
                    return httpStatus;
                } else if (httpStatus == HttpStatusCode.MovedPermanently ||
                           httpStatus == HttpStatusCode.Found) {
                    // We'll be redirected; make sure we don't redirect too much.
                    // We'll use 20 as our max, the same as Chrome uses.
                    if (redirectingUrls.Count < 20) {
                        var redirectUrl = new Uri(response.RedirectUrl);
                        if (url.Scheme == Uri.UriSchemeHttps && redirectUrl.Scheme != Uri.UriSchemeHttps) {
                            throw new System.Net.WebException("Refusing redirect from HTTPS to non-HTTPS URL: " + redirectUrl.ToString());
                        }
                        redirectingUrls.Add(url);
                        return RequestUpdateFrom(redirectUrl, redirectingUrls, out fileName);
                    }
                    else {
                        // We've redirected too many times.
                        throw new System.Net.WebException("Exceeded max number of redirects.  Last redirect pointed to: " + redirectingUrls.Last().ToString());
                    }
                } else {
                    // Read response body to out
                    var body = (new StreamReader(responseStream)).ReadToEnd();

                    // Request failed
                    throw new WebException($"Update server responded with invalid status {httpStatus}: {body}");
                }
            }
        }

        // Get proper file save path
        static string SetupFilePath(string fileName)
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "UploadClient");
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }

            var tempFile = Path.Combine(tempDir, fileName);
            if (File.Exists(tempFile))
            {
                File.Delete(tempFile);
            }

            return tempFile;
        }

        // Launch the new installer
        static void LaunchNewInstallerProcess(string fileName)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                FileName = "msiexec.exe",
                Arguments = $"/i \"{ fileName }\" /qn /norestart",
                CreateNoWindow = true,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            }; 
            Process process = new Process() { StartInfo = startInfo };
            process.Start();
        }
    }
}
