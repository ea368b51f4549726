/*
 * Makes sure the Dentrix database accepts this program's credentials: it tests a connection and,
 * only if that fails, registers the user through DentrixAPI.CreateUser and tests once more. A test
 * passes when connecting and reading the providers both succeed without throwing.
 */
using System;
using System.ComponentModel;

namespace Valdavik
{
    [RunInstaller(true)]
    static class DentrixDBCredentials
    {
        public static void Install(UploadClient uploadClient)
        {
            // Without a detected Dentrix install path nothing is tried and the call fails at once.
            if(DentrixLoader.InstallPath == null)
            {
                throw new Exception("Attempted to install Dentrix DB credentials, but no Dentrix installation was detected.");
            }
            Exception exception;
            if (!CanConnectToDentrix(uploadClient, out exception))
            {
                Console.WriteLine("Installing Valdavik's Dentrix DDP Credentials to database...");

                Valdavik.DentrixAPI.CreateUser();

                // try again
                if (CanConnectToDentrix(uploadClient, out exception))
                {
                    Console.WriteLine("Dentrix DDP Credentials installed.");
                }
                else
                {
                    // The exception from the second attempt becomes the inner exception; the first
                    // one is discarded.
                    throw new Exception("Failed to connect after attempt to install Dentrix DDP credentials.", exception);
                }
            }
        }

        //test connection
        public static bool CanConnectToDentrix(UploadClient client, out Exception exception)
        {
            // Exceptions from connecting or from the provider query are caught and handed back
            // through exception, so failure is reported by the result rather than thrown.
            exception = null;
            bool result = false;
            try
            {
                DentrixClient.RequestPasswordAndConnectToDentrix(client);
                DentrixClient.GetDentrixProviders();
                result = true;
            }
            catch(Exception ex)
            {
                exception = ex;
            }
            return result;
        }
    }
}
