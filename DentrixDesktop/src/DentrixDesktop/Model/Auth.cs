/*
 * Obtains a database connection string through the native API of the locally installed practice
 * software. authenticationUser first finds the install path in the registry, then checks the
 * reported version and registers the given key file. After that it fetches the connection string
 * and stores it in the Connection singleton and in persisted settings via RememberMe.saveData.
 * Every outcome comes back as a string: "OK" on success or a readable message otherwise.
 */
using ZenleRix.Model.Utilities;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Serilog;

namespace DentrixDesktop.Model
{
    class Auth
    {
        /// <summary>
        /// File name that GetDentrixExePath appends to the install directory read from the
        /// registry.
        /// </summary>
        const string DtxAPI = "Dentrix.API.dll";
        /// <summary>
        /// Return codes shared with the native RegisterUser call and GetDentrixExePath, where 0
        /// means success.
        /// </summary>
        const int SUCCESS = 0;
        const int FAIL = 1;

        [DllImport("Dentrix.API.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        internal static extern int DENTRIXAPI_RegisterUser([MarshalAs(UnmanagedType.LPStr)] string szKeyFilePath);

        [DllImport("Dentrix.API.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        internal static extern void DENTRIXAPI_GetConnectionString([MarshalAs(UnmanagedType.LPStr)] string szUserId,
                                                                        [MarshalAs(UnmanagedType.LPStr)] string szPassword,
                                                                        System.Text.StringBuilder szConnectionsString, int ConnectionStringSize);
        [DllImport("Dentrix.API.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        internal static extern float DENTRIXAPI_GetDentrixVersion();
        void setConnectionString(string connectionString)
        {
            Connection conn = Connection.GetConnection;
            conn.connectionString = connectionString;
        }

        public string authenticationUser(string keyFilePath)
        {
            string dentrix_path = string.Empty;
            System.Text.StringBuilder d_path = new System.Text.StringBuilder(512);
            string conn = string.Empty;

            if (GetDentrixExePath(d_path) == SUCCESS)
            {
                dentrix_path = d_path.ToString();

                // The version is scaled by 100 and truncated, so 16.2 becomes 1620 and passes,
                // while 16.1 becomes 1610 and is rejected.
                if (((int)(DENTRIXAPI_GetDentrixVersion() * 100.0f)) >= 1620)
                {
                    // Only a successful registration goes on to fetch the connection string. Even
                    // an empty string from GetConnectionString is stored and reported as "OK".
                    if (DENTRIXAPI_RegisterUser(keyFilePath) == SUCCESS)
                    {
                        conn = GetConnectionString();
                        setConnectionString(conn);
                        RememberMe.saveData("connectionString", conn);
                        return "OK";
                    }
                    else
                    {
                        Log.Information("Could not register user. Error code: " + DENTRIXAPI_RegisterUser(keyFilePath));
                        return "Could not register user. Error code: " + DENTRIXAPI_RegisterUser(keyFilePath);
                    }
                }
                else
                {
                    return "Dentrix Version Must be G6.2 or higher";
                }
            }
            else
            {
                Log.Information("Something went wrong while authenticating user");
                return "Something went wrong while authenticating user";
            }
        }

        /// <summary>
        /// Reads ExePath from the 32-bit registry view (WOW6432Node) under HKLM and appends the API
        /// file name into retValue. Returns SUCCESS only when both the key and the value exist, and
        /// FAIL on any exception.
        /// </summary>
        internal static int GetDentrixExePath(System.Text.StringBuilder retValue)
        {
            int ret_val = FAIL;

            try
            {
                string keyValName = "ExePath";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\Dentrix Dental Systems, Inc.\Dentrix\General"))
                {
                    if (key != null)
                    {
                        object val = (key.GetValue(keyValName));

                        if (val != null)
                        {
                            retValue.Append(val.ToString() + DtxAPI);
                            ret_val = SUCCESS;
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                Log.Information("Could not read registry value");
            }

            return ret_val;
        }

        /// <summary>
        /// The native API writes into a 512-character buffer, with "0" passed as both user id and
        /// password. An empty string is returned when the result is blank or the call throws.
        /// </summary>
        public string GetConnectionString()
        {
            int size = 512;
            System.Text.StringBuilder ConnectionString = new System.Text.StringBuilder(size);
            string res = string.Empty;
            try
            {
                lock (ConnectionString)
                {
                    DENTRIXAPI_GetConnectionString("0", "0", ConnectionString, size);

                    if (!string.IsNullOrWhiteSpace(ConnectionString.ToString()))
                    {
                        res = ConnectionString.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Information("GetConnectionString Exception: " + e.Message);
            }

            return res;
        }
    }
}
