/*
 * Interfaces that abstract HTTP work: a factory creates a request for a URI, the caller configures
 * it and calls GetResponse, and the disposable response exposes the status code, body stream,
 * redirect target and headers.
 */
using System;
using System.IO;
using System.Net;

namespace Valdavik {
  public interface IHttpWebRequestFactory {
    IHttpWebRequest Create(string uri);
  }

  public interface IHttpWebRequest {
    string Method { get; set; }
    IHttpWebResponse GetResponse();
    void SetHeader(string headerName, string headerValue);
    string UserAgent { get; set; }
    DecompressionMethods AutomaticDecompression { get; set; }
    string ContentType { get; set; }
    Stream GetRequestStream();
    Uri RequestUri { get; }
    bool FollowRedirectsAutomatically { get; set; }
  }

  public interface IHttpWebResponse : IDisposable {
    Stream GetResponseStream();

    HttpStatusCode StatusCode { get; }
    string RedirectUrl { get; }

    string GetHeader(string headerName);
  }
}
