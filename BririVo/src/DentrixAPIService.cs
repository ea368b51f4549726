/*
 * Exposes the service operations by handing calls to two native functions in Dentrix.API.dll
 * through P/Invoke, using the stdcall convention and ANSI strings, while Ping answers locally.
 * RegisterUser returns the native result code as is. GetConnectionString gives the native function
 * a fresh 512-character buffer per call and returns whatever text it wrote there.
 */
using System;
using System.Text;

namespace BririVo
{
    public class DentrixAPIService : IDentrixAPIService
    {
        /// <summary>
        /// The int returned by the native function is passed straight back to the service caller.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Dentrix.API.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        static internal extern int DENTRIXAPI_RegisterUser([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string szKeyFilePath);

        /// <summary>
        /// The native function writes the connection string into the supplied StringBuilder,
        /// limited by ConnectionStringSize.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Dentrix.API.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        static extern void DENTRIXAPI_GetConnectionString([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string szUserId, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string szPassword, StringBuilder szConnectionsString, int ConnectionStringSize);

        public string Ping(string text)
        {
            // Echoes the input, so "hi" returns "Received: hi".
            return String.Format("Received: {0}", text);
        }

        public int RegisterUser(string path)
        {
            return DENTRIXAPI_RegisterUser(path);
        }

        public string GetConnectionString(string userId, string password)
        {
            String ConnectionString = "";
            // The capacity here and the size passed below must stay equal, so that the native side
            // never writes past the buffer.
            StringBuilder szConnectionsString = new StringBuilder(512);
            lock(szConnectionsString)
            {
                DENTRIXAPI_GetConnectionString(userId, password, szConnectionsString, 512);
                ConnectionString = szConnectionsString.ToString();
            }

            return ConnectionString;
        }
    }
}
