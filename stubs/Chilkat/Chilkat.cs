// Stand-in for the Chilkat HTTP library (ChilkatDotNet4), which no registry serves: the members
// that the Upload Client calls. SynchronousRequest makes the real request, without checking the
// server's certificate. UnlockComponent is the library's licence check; there is no licence
// here, so it refuses every unlock code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace Chilkat
{
  public class Http
  {
    public bool FollowRedirects { get; set; } = true;

    public string LastErrorText { get; private set; } = "";

    /// <summary>The licence check: no unlock code is valid for this stand-in.</summary>
    public bool UnlockComponent(string unlockCode)
    {
      LastErrorText = "Invalid unlock code.";
      return false;
    }

    /// <summary>
    /// Sends the request to the host and port, over TLS when ssl is set, and returns the response,
    /// with the body decompressed. Null when no response could be had, as LastErrorText says.
    /// </summary>
    public HttpResponse SynchronousRequest(string domain, int port, bool ssl, HttpRequest request)
    {
      var uri = new Uri(new UriBuilder(ssl ? "https" : "http", domain, port).Uri, request.Path);
      var webRequest = (HttpWebRequest)WebRequest.Create(uri);
      webRequest.Method = request.HttpVerb;
      webRequest.AllowAutoRedirect = FollowRedirects;
      webRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
      webRequest.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
      foreach (var header in request.Headers)
      {
        switch (header.Key.ToLowerInvariant())
        {
          case "user-agent": webRequest.UserAgent = header.Value; break;
          case "accept": webRequest.Accept = header.Value; break;
          case "accept-encoding": break;
          default: webRequest.Headers[header.Key] = header.Value; break;
        }
      }
      if (request.ContentType != null)
        webRequest.ContentType = request.ContentType;
      if (request.Body.Length > 0 || request.HttpVerb == "POST" || request.HttpVerb == "PUT")
      {
        using (var stream = webRequest.GetRequestStream())
          stream.Write(request.Body, 0, request.Body.Length);
      }

      HttpWebResponse webResponse;
      try
      {
        webResponse = (HttpWebResponse)webRequest.GetResponse();
      }
      catch (WebException e) when (e.Response != null)
      {
        webResponse = (HttpWebResponse)e.Response;
      }
      catch (WebException e)
      {
        LastErrorText = e.ToString();
        return null;
      }
      using (webResponse)
      {
        var body = new MemoryStream();
        using (var stream = webResponse.GetResponseStream())
          stream.CopyTo(body);
        var location = webResponse.Headers[HttpResponseHeader.Location];
        return new HttpResponse
        {
          StatusCode = (int)webResponse.StatusCode,
          Body = body.ToArray(),
          Headers = webResponse.Headers,
          FinalRedirectUrl = location != null ? new Uri(webResponse.ResponseUri, location).AbsoluteUri :
                             webResponse.ResponseUri != uri ? webResponse.ResponseUri.AbsoluteUri : ""
        };
      }
    }
  }

  public class HttpRequest
  {
    internal List<KeyValuePair<string, string>> Headers { get; } = new List<KeyValuePair<string, string>>();

    internal byte[] Body { get; private set; } = new byte[0];

    public string HttpVerb { get; set; } = "GET";

    /// <summary>The path and query of the request.</summary>
    public string Path { get; set; } = "/";

    public string ContentType { get; set; }

    public void SetFromUrl(string url)
    {
      Path = new Uri(url).PathAndQuery;
    }

    /// <summary>Adds the header, or replaces the one of that name.</summary>
    public void AddHeader(string name, string value)
    {
      Headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
      Headers.Add(new KeyValuePair<string, string>(name, value));
    }

    /// <summary>The header's value, or an empty string.</summary>
    public string GetHeaderField(string name)
    {
      return Headers.FirstOrDefault(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Value ?? "";
    }

    public bool LoadBodyFromBytes(byte[] body)
    {
      Body = body ?? new byte[0];
      return true;
    }
  }

  public class HttpResponse
  {
    internal WebHeaderCollection Headers { get; set; }

    public int StatusCode { get; internal set; }

    public byte[] Body { get; internal set; }

    /// <summary>Where the request ended after redirects, or the redirect it was given; else empty.</summary>
    public string FinalRedirectUrl { get; internal set; }

    public string GetHeaderField(string name)
    {
      return Headers[name] ?? "";
    }
  }
}
