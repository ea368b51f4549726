/*
 * Adapts Chilkat's Http and HttpRequest objects to the IHttpWebRequest interface. Header, verb and
 * content-type properties read and write the Chilkat request, while redirect following is set on
 * the Http component passed in. Callers write the body into the stream from GetRequestStream.
 * GetResponse then copies that whole buffer into the request body, sends it synchronously over TLS
 * and wraps the reply in a ChilkatHttpWebResponse, so the body must be complete before GetResponse
 * is called.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace Valdavik
{
  /// <summary>
  /// IHttpWebRequest class for making HTTP/1.1 requests with the Chilkat dependency.
  /// Chilkat is used because .Net's native HTTPS library has a dependency on a certificate revocation list.
  /// In test we encountered issues where the customers site was unable to access the revocation list and therefore could not upllad to Valdavik.
  /// </summary>
  public class ChilkatHttpWebRequest : IHttpWebRequest
  {
    /// <summary>
    /// The factory hands every request it creates the same component, so
    /// FollowRedirectsAutomatically set here also applies to the other requests from that factory.
    /// </summary>
    Chilkat.Http HttpComponent { get; set; }

    Chilkat.HttpRequest HttpsRequest { get; set; }

    /// <summary>
    /// The body is held in memory until GetResponse copies it out with ToArray, which still works
    /// after the caller closes the stream.
    /// </summary>
    MemoryStream RequestStream { get; set; }

    StreamReader RequestStreamReader { get; set; }

    ChilkatHttpWebResponse Response { get; set; }

    public ChilkatHttpWebRequest(string uri, Chilkat.Http httpComponent)
    {
      HttpComponent = httpComponent;
      // Only Host is read from this later; a relative or malformed string throws
      // UriFormatException here.
      RequestUri = new Uri(uri);
      HttpsRequest = new Chilkat.HttpRequest();
      HttpsRequest.SetFromUrl(uri);
      RequestStream = new MemoryStream();
    }

    public DecompressionMethods AutomaticDecompression
    {
      get
      {
        // Only an exact single value maps back; "identity" or a list such as "gzip, deflate" reads
        // as None.
        switch (HttpsRequest.GetHeaderField("Accept-Encoding"))
        {
          case "gzip":
            return DecompressionMethods.GZip;
          case "deflate":
            return DecompressionMethods.Deflate;
          default:
            return DecompressionMethods.None;
        }
      }
      set
      {

        string acceptEncoding;
        switch (value)
        {
          case DecompressionMethods.GZip:
            acceptEncoding = "gzip";
            break;
          case DecompressionMethods.Deflate:
            acceptEncoding = "deflate";
            break;
          // Combined flags such as GZip | Deflate fall to this default and ask for "identity".
          default:
          case DecompressionMethods.None:
            acceptEncoding = "identity";
            break;
        }

        HttpsRequest.AddHeader("Accept-Encoding", acceptEncoding);
      }
    }

    public string ContentType
    {
      get
      {
        return HttpsRequest.ContentType;
      }
      set
      {
        HttpsRequest.ContentType = value;
      }
    }

    public void SetHeader(string headerName, string headerValue)
    {
      HttpsRequest.AddHeader(headerName, headerValue);
    }

    public string Method 
    {
      get
      {
        return HttpsRequest.HttpVerb;
      }
      set
      {
        HttpsRequest.HttpVerb = value;
      }
    }

    public Uri RequestUri { get; set; }

    public bool FollowRedirectsAutomatically
    {
      get
      {
        return HttpComponent.FollowRedirects;
      }
      set
      {
        HttpComponent.FollowRedirects = value;
      }
    }

    public string UserAgent
    {
      get
      {
        return HttpsRequest.GetHeaderField("User-Agent");
      }
      set
      {
        HttpsRequest.AddHeader("User-Agent", value);
      }
    }

    public Stream GetRequestStream()
    {
      return RequestStream;
    }

    public IHttpWebResponse GetResponse()
    {
      HttpsRequest.LoadBodyFromBytes(RequestStream.ToArray());
      // Port 443 and TLS are fixed, so only the host of RequestUri is used here, not its scheme or
      // port.
      return new ChilkatHttpWebResponse(HttpComponent.SynchronousRequest(RequestUri.Host, 443, true, HttpsRequest));
    }
  }
}
