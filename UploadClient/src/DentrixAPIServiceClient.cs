using BririVo;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Valdavik.DentrixAPIServiceReference
{
  /// <summary>
  /// The client of BririVo's IDentrixAPIService.
  /// </summary>
  public class DentrixAPIServiceClient : ClientBase<IDentrixAPIService>, IDentrixAPIService
  {
    public DentrixAPIServiceClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
    {
    }

    public string Ping(string text)
    {
      return Channel.Ping(text);
    }

    public int RegisterUser(string path)
    {
      return Channel.RegisterUser(path);
    }

    public string GetConnectionString(string userId, string password)
    {
      return Channel.GetConnectionString(userId, password);
    }
  }
}
