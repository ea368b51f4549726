/*
 * Runs the service in a console process: it builds a ServiceHost at a fixed localhost address,
 * adds an HTTP endpoint plus metadata and debug behaviors, then opens the host. The service then
 * runs until Enter is pressed, after which the host is closed. ConfigureService must run before
 * Open, because the host reads its description when it opens.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace BririVo
{
    class Program
    {
        static void Main(string[] args)
        {
            string serviceEndPoint = "http://localhost:9157/DentrixAPIService/";
            string serviceName = "BririVo.DentrixAPIService";
            string bindingName = "BasicHttpBinding_DentrixAPIService";

            Uri baseAddress = new Uri(serviceEndPoint);
            using (ServiceHost host = new ServiceHost(typeof(DentrixAPIService), baseAddress))
            {
                ConfigureService(host, serviceEndPoint, serviceName, bindingName);
                host.Open();

                Console.WriteLine("Service started");
                Console.WriteLine("Press <Enter> to stop the service.");
                // Blocks the main thread while WCF serves requests on its own threads.
                Console.ReadLine();
                host.Close();
            }
        }

        internal static void ConfigureService(ServiceHost host, string serviceEndPointAddress, string serviceName, string bindingName){
            // Sets the service name shown in the description and metadata.
            host.Description.Name = serviceName;
            Type serviceInterface = typeof(IDentrixAPIService);

            BasicHttpBinding binding = new BasicHttpBinding();
            binding.Name = bindingName;
            // The endpoint listens on localhost alone, so only this machine can call the service.
            binding.HostNameComparisonMode = HostNameComparisonMode.Exact;

            // The endpoint sits at the base address itself and serves the contract over
            // BasicHttpBinding.
            host.AddServiceEndpoint(serviceInterface, binding, serviceEndPointAddress);

            // Find returns null when no configuration has added the behavior. An existing one is
            // reused because adding a second behavior of the same type throws.
            ServiceMetadataBehavior metadataBehavior = host.Description.Behaviors.Find<ServiceMetadataBehavior>();
            if (metadataBehavior != null)
            {
                metadataBehavior.HttpGetEnabled = true;
                metadataBehavior.HttpGetUrl = new Uri(serviceEndPointAddress);
            }
            else
            {
                metadataBehavior = new ServiceMetadataBehavior
                {
                    HttpGetEnabled = true,
                    HttpGetUrl = new Uri(serviceEndPointAddress)
                };
                host.Description.Behaviors.Add(metadataBehavior);
            }

            ServiceDebugBehavior debugBehavior = host.Description.Behaviors.Find<ServiceDebugBehavior>();
            if (debugBehavior != null)
            {
                // Faults sent to clients then carry the server's exception details, including
                // errors raised during native calls.
                debugBehavior.IncludeExceptionDetailInFaults = true;
            }
            else
            {
                debugBehavior = new ServiceDebugBehavior
                                    {
                                        IncludeExceptionDetailInFaults = true
                                    };
                host.Description.Behaviors.Add(debugBehavior);
            }
        }

    }
}
