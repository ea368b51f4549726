using System.Net;

namespace Valdavik
{
  /// <summary>
  /// IHttpWebRequestFactory class using the Chilkat dependency.
  /// Chilkat is used because .Net's native HTTP library has a dependency on a certificate revocation list.
  /// In test we encountered issues where the customers site was unable to access the revocation list and therefore could not upllad to Valdavik.
  /// </summary>
  public class ChilkatHttpWebRequestFactory : IHttpWebRequestFactory
  {
    public ChilkatHttpWebRequestFactory()
    {
      // A single Chilkat.Http instance is shared by every request this factory creates, so
      // FollowRedirectsAutomatically applies to all of them.
      HttpComponent = new Chilkat.Http();
      // If the unlock fails, construction throws, so no factory exists that could issue requests.
      if (!HttpComponent.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER"))
      {
        throw new WebException("Chilkat library is not licensed.");
      }
    }

    Chilkat.Http HttpComponent { get; set; }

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

    public IHttpWebRequest Create(string uri)
    {
      return new ChilkatHttpWebRequest(uri, HttpComponent);
    }
  }
}
