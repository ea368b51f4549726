using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Valdavik
{
  /// <summary>
  /// Requests to Valdavik's servers, made through the Chilkat request factory. The factory is made
  /// when the first request is, so commands that make no request need no Chilkat licence.
  /// </summary>
  public static class HttpConnection
  {
    public static IHttpWebRequestFactory webRequestFactory;

    static IHttpWebRequestFactory WebRequestFactory
    {
      get { return webRequestFactory ?? (webRequestFactory = new ChilkatHttpWebRequestFactory()); }
    }

    /// <summary>
    /// Unique ID for this connection, used to correlate requests with responses when debugging connections.
    /// </summary>
    public static string ConnectionId { get; private set; } = Guid.NewGuid().ToString("N").Substring(0, 20);

    static string ClientVersion
    {
      get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
    }

    public static string UserAgent { get; private set; } = "Upload Client " + ClientVersion;

    /// <summary>
    /// The user-agent becomes "Upload Client x.x.x.x (CMS version)".
    /// </summary>
    public static void SetUserAgentCms(string cms, string version)
    {
      UserAgent = string.Format("Upload Client {0} ({1} {2})", ClientVersion, cms, version);
    }

    /// <summary>
    /// The user-agent becomes "APP x.x.x.x".
    /// </summary>
    public static void SetUserAgentApp(string app)
    {
      UserAgent = app + " " + ClientVersion;
    }

    /// <summary>
    /// Credentials, where given, take the place of the API key in the Basic authorisation.
    /// </summary>
    static IHttpWebRequest CreateRequest(string url, string method, string credentials)
    {
      var state = ClientState.GetActiveState();
      var request = WebRequestFactory.Create(url);
      request.Method = method;
      var apiKeyCombo = state.BusinessID + ":" + (credentials ?? state.ApiKey);
      request.SetHeader("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(apiKeyCombo)));
      request.SetHeader("X-Request-Id", ConnectionId);
      request.UserAgent = UserAgent;
      request.AutomaticDecompression = DecompressionMethods.GZip;
      request.ContentType = "application/json";
      return request;
    }

    static void AssertStatus(IHttpWebResponse response, HttpStatusCode expectedResponseStatus)
    {
      if (response.StatusCode != expectedResponseStatus)
      {
        var body = new StreamReader(response.GetResponseStream()).ReadToEnd();
        throw new WebException($"Upload server responded with {response.StatusCode}: {body}");
      }
    }

    public static void SendPostRequest(string url, object data, HttpStatusCode expectedResponseStatus = HttpStatusCode.Accepted, string credentials = null)
    {
      var request = CreateRequest(url, "POST", credentials);
      using (var requestStream = request.GetRequestStream())
        new DataContractJsonSerializer(data.GetType()).WriteObject(requestStream, data);

      using (var response = request.GetResponse())
        AssertStatus(response, expectedResponseStatus);
    }

    public static T SendGetRequest<T>(string url, string credentials = null)
    {
      using (var response = CreateRequest(url, "GET", credentials).GetResponse())
      {
        AssertStatus(response, HttpStatusCode.OK);
        return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(response.GetResponseStream());
      }
    }

    /// <summary>
    /// Downloads the file into the temp folder and returns its path.
    /// </summary>
    public static string DownloadFile(string url)
    {
      var request = CreateRequest(url, "GET", null);
      request.FollowRedirectsAutomatically = true;
      using (var response = request.GetResponse())
      {
        AssertStatus(response, HttpStatusCode.OK);
        var filePath = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).AbsolutePath));
        using (var file = File.Create(filePath))
          response.GetResponseStream().CopyTo(file);
        return filePath;
      }
    }
  }
}
