/*
 * Obtains a database connection string from a native API library and reports the outcome as a
 * string, where "OK" means success. AuthenticationUser first finds an install path in the
 * local-machine registry, then checks the library version, then asks for the connection string.
 * When that answer is blank, it registers the user with a key file and asks again. The string
 * reaches the caller through the dictionary it passes in, and the two helpers catch and log their
 * own exceptions through Serilog.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace BS_Auth.Model.Auth
{
    internal class Auth
    {
        /// <summary>
        /// Serves both as the DllImport library name and as the file name appended to the registry
        /// path.
        /// </summary>
        const string DtxAPI = "Dentrix.API.dll";

        /// <summary>
        /// 0 is the success code compared against the native RegisterUser result, and it is also
        /// what GetDentrixExePath returns when it finds the path.
        /// </summary>
        const int SUCCESS = 0;
        const int FAIL = 1;

        [DllImport(DtxAPI, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "DENTRIXAPI_RegisterUser")]
        internal static extern int DENTRIXAPI_RegisterUser(
        [MarshalAs(UnmanagedType.LPStr)] string szKeyFilePath
        );


        /// <summary>
        /// The StringBuilder is the output buffer the library fills, and ConnectionStringSize tells
        /// it how large that buffer is.
        /// </summary>
        [DllImport(DtxAPI, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "DENTRIXAPI_GetConnectionString")]
        internal static extern void DENTRIXAPI_GetConnectionString(
        [MarshalAs(UnmanagedType.LPStr)]
        string szUserId,
        [MarshalAs(UnmanagedType.LPStr)]
        string szPassword,
        StringBuilder szConnectionsString,
        int ConnectionStringSize
        );

        [DllImport(DtxAPI, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "DENTRIXAPI_GetDentrixVersion")]
        internal static extern float DENTRIXAPI_GetDentrixVersion(
        );

        


        /// <summary>
        /// The dictionary must not already contain "connectionString", because Dictionary.Add
        /// throws on a duplicate key. Any return value other than "OK" is a readable message.
        /// </summary>
        public static string AuthenticationUser(string keyFilePath, Dictionary<string, string> dictionary)
        {
            StringBuilder stringBuilder = new StringBuilder(512);
            string connectionString = string.Empty;

            if (GetDentrixExePath(stringBuilder) == SUCCESS)
            {
                float dentrixVersion = DENTRIXAPI_GetDentrixVersion();

                // Scales the version to an integer for comparison. For example, 17.0 becomes 1700
                // and passes, while 16.0 becomes 1600 and is rejected.
                int dentrixVersionInt = (int)(dentrixVersion * 100);

                Log.Information("Dentrix Version: {0}", dentrixVersionInt);

                if (dentrixVersionInt >= 1620)
                {
                    connectionString = GetConnectionString();

                    if (!string.IsNullOrWhiteSpace(connectionString))
                    {
                        dictionary.Add("connectionString", connectionString);
                        return "OK";
                    }

                    else
                    {
                        Log.Warning("Connection String is null or empty, trying to register user.");

                        // Registration reads the key file at keyFilePath, and a nonzero code is
                        // passed back in the returned message.
                        var result = DENTRIXAPI_RegisterUser(keyFilePath);

                        if (result == SUCCESS)
                        {
                            Log.Information("User registered successfully.");
                            connectionString = GetConnectionString();
                            dictionary.Add("connectionString", connectionString);
                            return "OK";
                        }
                        else
                        {
                            Log.Error($"Could not register user with Dentrix due to {result}");
                            return $"Could not get Connection String. Code: {result}";
                        }
                    }
                }

                else
                {
                    return $"Dentrix Version Must be G6.2 or higher. Your version is {dentrixVersionInt}";
                }
            }

            // Reached when the registry key or its ExePath value is missing or could not be read.
            return $"Something went wrong while authenticating user with Dentrix, Make sure Dentrix running.";
        }


        /// <summary>
        /// Returns SUCCESS only when both the key and its ExePath value exist. The value is
        /// followed directly by the library file name, with no separator inserted, and read errors
        /// are logged and yield FAIL.
        /// </summary>
        internal static int GetDentrixExePath(StringBuilder retValue)
        {
            int nRtn = FAIL;
            try
            {
                using Microsoft.Win32.RegistryKey dtxRegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Dentrix Dental Systems, Inc.\Dentrix\General");
                if (dtxRegKey != null)
                {
                    object oValue = dtxRegKey.GetValue("ExePath");

                    if (oValue != null)
                    {
                        Log.Information("Dentrix Exe Path from Registry: {0}", oValue.ToString());
                        retValue.Append(oValue.ToString() + DtxAPI);
                        nRtn = SUCCESS;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in getting Dentrix Exe Path: {0} \n\nInnerException: {1}\n\nStacktrace: {2}", ex.Message, ex.InnerException, ex.StackTrace);
            }

            return nRtn;
        }

        internal static string GetConnectionString()
        {
            // 512 is both the buffer capacity and the size passed to the native call, so the two
            // must stay equal.
            int ConnectionStringSize = 512;
            StringBuilder stringBuilder = new StringBuilder(ConnectionStringSize);
            string connectionString = string.Empty;


            try
            {
                lock (stringBuilder)
                {
                    DENTRIXAPI_GetConnectionString(
                       "YOUR_DENTRIX_USER_ID",
                       "YOUR_DENTRIX_PASSWORD",
                       stringBuilder,
                       ConnectionStringSize
                        );

                    Log.Information("Connection String from Dentrix received, length: {0}", stringBuilder.Length);

                    // A blank result or an exception leaves the empty string, which
                    // AuthenticationUser treats as the signal to register the user.
                    if (!string.IsNullOrWhiteSpace(stringBuilder.ToString()))
                    {
                        connectionString = stringBuilder.ToString();
                    }
                }

            }

            catch (Exception ex)
            {
                Log.Error(ex.Message + "\n\n" + ex.InnerException + "\n\n" + ex.StackTrace);
            }

            return connectionString;

        }
    }
}
