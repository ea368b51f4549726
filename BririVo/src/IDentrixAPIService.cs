/*
 * Declares the WCF service contract: the three OperationContract methods become SOAP operations at
 * the endpoint Program sets up.
 */
using System.ServiceModel;

namespace BririVo
{
    [ServiceContract]
    public interface IDentrixAPIService
    {
        [OperationContract]
        string Ping(string text);

        [OperationContract()]
        int RegisterUser(string path);

        [OperationContract()]
        string GetConnectionString(string userId, string password);
    }

}
