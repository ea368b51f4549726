using Chilkat;
using System.IO;
using System.Linq;
using System.Net;

namespace Valdavik
{
  /// <summary>
  /// IHttpWebResponse class for getting responding from HTTP/1.1 requests with the Chilkat dependency.
  /// Chilkat is used because .Net's native HTTPS library has a dependency on a certificate revocation list.
  /// In test we encountered issues where the customers site was unable to access the revocation list and therefore could not upllad to Valdavik.
  /// </summary>
  public class ChilkatHttpWebResponse : IHttpWebResponse
  {
    Chilkat.HttpResponse Response { get; set; }

    MemoryStream ResponseStream { get; set; }

    /// <summary>
    /// The response must not be null, since its Body is read at once.
    /// </summary>
    public ChilkatHttpWebResponse(Chilkat.HttpResponse response)
    {
      Response = response;
      // The stream wraps the body bytes, so it can be read without further network access.
      ResponseStream = new MemoryStream(Response.Body);
    }


    public string GetHeader(string headerName)
    {
      return Response.GetHeaderField(headerName);
    }

    public HttpStatusCode StatusCode
    {
      get
      {
        // Codes that have no member in HttpStatusCode still cast to their number.
        return (HttpStatusCode)Response.StatusCode;
      }
    }

    public string RedirectUrl
    {
      get
      {
        return Response.FinalRedirectUrl;
      }
    }

    /// <summary>
    /// Nothing to release: the body is held in a MemoryStream.
    /// </summary>
    public void Dispose()
    {
    }

    public Stream GetResponseStream()
    {
      return ResponseStream;
    }
  }
}
