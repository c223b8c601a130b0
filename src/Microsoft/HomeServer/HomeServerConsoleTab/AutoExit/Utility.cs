using System;
using System.Net.Sockets;
using System.IO;
using System.ServiceProcess;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Text;
using System.Diagnostics;

namespace Microsoft.HomeServer.HomeServerConsoleTab.AutoExit
{
    /// <summary>
    /// Generic class, functions 
    /// </summary>
    public class Utility
    {
        /// <summary>
        /// All add-in settings live under this key in HKEY_LOCAL_MACHINE. Writing there needs
        /// rights to that hive.
        /// </summary>
        public const string TelraRenKey = @"SOFTWARE\TelraRen\AutoExit";
        public const string UseClientValue = "UseClient";
        public const string LoggingValue = "Logging";
        public const string ShowFirst21Value = "ShowFirst21";
        public const string PortTrayValue = "PortTray";
        public const string PortValue = "Port";
        public const string WOLPortValue = "WOLPort";
        public const string MacAddressValue = "MACAddress";
        public const string HibernateValue = "HibernateCmd";
        public const string SleepValue = "SleepCmd";
        public const string LocalAdminValue = "LocalAdmin";
        public const string LocalAdminPassValue = "LocalAdminPass";
        public const string MachineName = "MachineName";
        public const string ServerName = "Name";
        public const string CheckForUpdates = "CheckForUpdates";
        public const string WarnOnShutdown = "WarnOnShutdown";
        public const string CancelShutdownEnabled = "CancelShutdownEnabled";
        public const string WakeEnabled = "WakeEnabled";
        public const string DiagnoseEnabled = "DiagEnabled";
        public const string ExitEnabled = "ExitEnabled";
        public const string Title = "AutoExit WHS";
        public const string WOWFqdn = "WOWFqdn";
        public const string WOWMac = "WOWMac";

        /// <summary>
        /// Write value to Registry
        /// </summary>
        /// <param name="key"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="registryValueKind"></param>
        /// <returns></returns>
        public static bool WriteToRegistry(string key, string name, object value, Microsoft.Win32.RegistryValueKind registryValueKind)
        {
            try
            {
                // The key is opened writable and created if absent, so the first write of a
                // setting succeeds. Any exception gives false without a reason.
                Microsoft.Win32.RegistryKey s = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key, true);
                if (s == null)
                {
                    s = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(key);
                }
                s.SetValue(name, value, registryValueKind);
                s.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Read a value as a string from the registry
        /// </summary>
        /// <param name="key">Full registry key path</param>
        /// <param name="name">value of this registry key</param>
        /// <returns></returns>
        public static string ReadStringFromRegistry(string key, string name)
        {
            try
            {
                // Even a read creates the key if it is missing. A missing value gives an empty
                // string, and so does any exception, so callers cannot tell the two apart.
                Microsoft.Win32.RegistryKey s = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key, false);
                if (s == null)
                {
                    s = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(key);
                }
                string retVal = s.GetValue(name, "").ToString();
                s.Close();
                return retVal;
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Read a integer value from the registry
        /// </summary>
        /// <param name="key">Full registry key path</param>
        /// <param name="name">value of this registry key</param>
        /// <param name="defaultValue">Defaultvalue if registry key/value is not present</param>
        /// <returns></returns>
        public static int ReadIntFromRegistry(string key, string name, int defaultValue)
        {
            Microsoft.Win32.RegistryKey s = null;
            
            try
            {
                s = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key, false);
                if (s == null)
                {
                    s = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(key);
                }
                // Convert.ToInt32 accepts a DWORD or a numeric string. A non-numeric string throws
                // and yields defaultValue. The finally block closes the key on every path.
                return Convert.ToInt32(s.GetValue(name, defaultValue));
            }
            catch
            {
                return defaultValue;
            }
            finally
            {
                if (s != null)
                    s.Close();
            }
        }
        
        /// <summary>
        /// Split string on specified split string
        /// </summary>
        /// <param name="inputString"></param>
        /// <param name="split"></param>
        /// <returns></returns>
        public static string[] SplitString(string inputString, string split)
        {
            int n = 0; //number of substrings
            int pos = 0;
            int[] locations = new int[inputString.Length + 1];

            while (pos < inputString.Length)
            {
                //locations of splits
                int j = inputString.IndexOf(split, pos);
                if (j != -1)
                {
                    locations[n++] = j;
                    pos = j + split.Length;
                }
                else
                {
                    pos = inputString.Length;
                }
            }

            string[] retVal = new string[n + 1];

            if (n == 0)
            {
                retVal[0] = inputString;
            }
            else
            {
                // From here n is the index of the last separator rather than the count.
                n--;

                //substring to first occurance of string
                retVal[0] = inputString.Substring(0, locations[0]);

                //substring between splits
                for (int i = 0; i < n; i++)
                {
                    retVal[i + 1] = inputString.Substring(locations[i] +
                     split.Length, locations[i + 1] - locations[i] - split.Length);
                }

                //substring from last occurance of string
                retVal[n + 1] = inputString.Substring(locations[n] + split.Length);
            }
            return retVal;
        }

        /// <summary>
        /// Encryption:
        /// - TripleDes
        /// - Electronic Code Book (ECB)
        /// - PKCS7
        /// - Key/Salt = MD5 of Title string => "AutoExit WHS"
        /// </summary>
        /// <param name="inputString"></param>
        /// <param name="useHashing"></param>
        /// <returns></returns>
        public static string CString(string inputString, bool useHashing)
        {
            byte[] b;
            //convert to byte array
            byte[] inputAr = UTF8Encoding.UTF8.GetBytes(inputString);
            if (useHashing)
            {
                // MD5 yields 16 bytes, which is a two-key TripleDES key length.
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                b = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(Title));
                hashmd5.Clear();
            }
            else
            {
                b = UTF8Encoding.UTF8.GetBytes(Title);
            }
            //Always use these settings for the provider
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = b;
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;
            ICryptoTransform transform = tdes.CreateEncryptor();

            // Transform the specified region of bytes array to resultArray
            byte[] resultArray = transform.TransformFinalBlock(inputAr, 0, inputAr.Length);
            //Release resources held by TripleDes Encryptor
            tdes.Clear();
            //Return the encrypted data into string
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        /// <summary>
        /// Write message to log file, encrypt if needed
        /// </summary>
        /// <param name="logType">Debug||Info||Error</param>
        /// <param name="module">Server||Client||Service</param>
        /// <param name="function">Function that is writing</param>
        /// <param name="message">Message to write</param>
        public static void WriteToLog(LogType logType, string module, string function, string message)
        {
            // The default level is 1. Level 0 still writes Error entries. Level 2 also gives
            // "aereceiver" its own file; otherwise any unmatched module goes to aeunknown.log.
            int loggingLevel = Utility.ReadIntFromRegistry(Utility.TelraRenKey, Utility.LoggingValue, 1);
            if (loggingLevel >= 1 || logType == LogType.Error)
            {
                string filename;
                FileStream fs = null;
                StreamWriter outStream;
                string value;

                try
                {
                    filename = "aeunknown.log";
                    if (module.Equals("aeserver"))
                    {
                        filename = "aewhsserver.log";
                    }
                    else if (module.Equals("aewhsservice"))
                    {
                        filename = "aewhsclient_service.log";
                    }
                    else if (module.Equals("aewhsclient"))
                    {
                        filename = "aewhsclient_client.log";
                    }
                    else if (module.Equals("aeserverservice"))
                    {
                        filename = "aewhsserverservice.log";
                    }

                    if (loggingLevel == 2)
                    {
                        if (module.Equals("aereceiver"))
                        {
                            filename = "aewhsclient_receiver.log";
                        }
                    }

                    //Create directory if necessary
                    if (!Directory.Exists(@"c:\temp"))
                    {
                        Directory.CreateDirectory(@"c:\temp");
                    }
                    DateTime dt = DateTime.Now;
                    // The timestamp is day first, for example "05-03-2011 @ 14:07:09".
                    value = dt.ToString("dd-MM-yyyy @ HH:mm:ss");

                    // OpenOrCreate plus the seek to the end appends. The file is opened and closed
                    // per message, so each line is on disk before the method returns.
                    fs = new System.IO.FileStream(@"c:\temp\" + filename, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);
                    outStream = new System.IO.StreamWriter(fs);
                    outStream.BaseStream.Seek(0, System.IO.SeekOrigin.End);
                    // The whole line is scrambled, timestamp included. Each line is encoded on its
                    // own, so each must be decoded separately.
                    outStream.WriteLine(CString(value + "\t>" + function + "\t>" + message, true));
                    outStream.Flush();
                    outStream.Close();
                }
                catch (Exception eDer)
                {
                    //we can not write to file
                    try
                    {
                        string eventLogSource = Utility.Title;
                        string eventLogName = "Application";
                        string eventMessage = "Exception while writing to log!(" + eDer.Message + "):" + message;
                        if (!EventLog.SourceExists(eventLogSource))
                        {
                            EventLog.CreateEventSource(eventLogSource, eventLogName);
                        }
                        EventLog.WriteEntry(eventLogSource, eventMessage, EventLogEntryType.Error, 911);                        
                    }
                    catch
                    { 
                    }
                }
                finally
                {
                    if (fs != null)
                        fs.Close();
                }
            }
        }

        /// <summary>
        /// Start a service
        /// </summary>
        /// <param name="serviceName">Name of the service</param>
        /// <param name="timeout">timespan time out timespan</param>
        /// <returns></returns>
        public static ServiceControllerStatus StartService(string serviceName, TimeSpan timeout)
        {
            // A service that is not installed, or that does not reach Running within the timeout,
            // is no exception here. The status returned is queried afresh.
            System.ServiceProcess.ServiceController sc = null;
            try
            {
                sc = new ServiceController(serviceName);
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
            }
            catch (InvalidOperationException)
            {
                //service not installed
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                //status not reached in time; the status queried below tells where it stands
            }
            finally
            {
                if (sc != null)
                    sc.Close();
            }

            return GetServiceStatus(serviceName);
        } 

        /// <summary>
        /// Stop a service
        /// </summary>
        /// <param name="serviceName">Name of the service</param>
        /// <param name="timeout">timespan time out timespan</param>
        /// <returns></returns>
        public static ServiceControllerStatus StopService(string serviceName, TimeSpan timeout)
        {
            // Same contract as StartService, waiting for Stopped instead of Running.
            System.ServiceProcess.ServiceController sc = null;
            try
            {
                sc = new ServiceController(serviceName);
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
            }
            catch (InvalidOperationException)
            {
                //service not installed
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                //status not reached in time; the status queried below tells where it stands
            }
            finally
            {
                if (sc != null)
                    sc.Close();
            }

            return GetServiceStatus(serviceName);
        }

        /// <summary>
        /// Restart the specified service
        /// </summary>
        /// <param name="serviceName">Name of the service</param>
        /// <param name="timeout">timespan time out timespan</param>
        /// <returns></returns>
        public static ServiceControllerStatus RestartService(string serviceName, TimeSpan timeout)
        {
            // The results of the stop and the start are ignored; only the final status, queried
            // afresh, is returned.
            StopService(serviceName, timeout);
            StartService(serviceName, timeout);
            return GetServiceStatus(serviceName);
        }

        /// <summary>
        /// Get the status of a ServiceController
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public static ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            // A service that is not installed reports Stopped, the same as an installed service
            // that is stopped.
            try
            {
                ServiceController service = new ServiceController();
                service.ServiceName = serviceName;
                ServiceControllerStatus ssp = service.Status;
                service.Close();
                return ssp;
            }
            catch(InvalidOperationException)
            {
                //Service not installed
                return ServiceControllerStatus.Stopped;
            }
        }
    }
}
