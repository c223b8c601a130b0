/*
 * Wakes machines over the network and finds the MAC addresses to wake them with. The SendWOLPacket
 * overloads parse MAC strings and hand each six-byte address to SendPacket, which builds the
 * magic-packet datagram and sends it over UDP. Lookups go in stages: a cache under the TelraRen
 * registry key, the Windows Home Server client list (GetMacAddress only), then ARP queries for the
 * host's resolved addresses; a newly found address is written back to the cache. All logging uses
 * the aeserver module, and failed lookups return the all-zero MAC string.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Net.NetworkInformation;

namespace Microsoft.HomeServer.HomeServerConsoleTab.AutoExit
{
    /// <summary>
    /// WOL utility
    /// </summary>
    public class WOL
    {
        #region Public methods
        /// <summary>
        /// Send WOL packet on specificed macaddress
        /// </summary>
        /// <param name="macAddress"></param>
        /// <param name="port"></param>
        public static void SendWOLPacket(string macAddress, int port)
        {
            Utility.WriteToLog(LogType.Debug, module, "SendWOLPacket", "ENTER:" + macAddress);
            string[] mac = null;
            // Takes a comma-separated list, so "00:11:22:33:44:55,AA-BB-CC-DD-EE-FF" sends two
            // packets; entries are not trimmed.
            string[] macAddresses = macAddress.Split(',');
            byte[] macBytes;
            int index;
            foreach (string address in macAddresses)
            {
                // Colon notation is tried first; a result with other than six parts is split again
                // on dashes, which also accepts the dash form that _GetMacFromNetwork produces.
                mac = address.Split(':');
                if (mac.Length != 6)
                {
                    mac = address.Split('-');
                }

                macBytes = new byte[6];
                if (mac.Length == 6)
                {
                    for (index = 0; index < 6; index++)
                    {
                        // Each part is parsed as hexadecimal, so "AA" becomes 170; a part that is
                        // not hex, or is above FF, throws from Convert.ToByte.
                        macBytes[index] = Convert.ToByte(mac[index], 16);
                    }

                    WOL.SendPacket(IPAddress.Broadcast, macBytes, port);
                }
                else
                {
                    // Throws at the first malformed entry; packets for earlier entries have
                    // already been sent, and later entries are not sent.
                    throw new ArgumentException("Length of MacAddress should be 6 instead of " + mac.Length.ToString());
                }
            }
        }

        /// <summary>
        /// Parses the list the same way as the overload above, but every packet goes to the given
        /// IP address. An address that IPAddress.Parse rejects throws only after the first entry's
        /// MAC has been parsed.
        /// </summary>
        public static void SendWOLPacket(string ipAddress, string macAddress, int port)
        {
            Utility.WriteToLog(LogType.Debug, module, "SendWOLPacket", "ENTER:" + macAddress);
            string[] mac = null;
            string[] macAddresses = macAddress.Split(',');
            byte[] macBytes;
            int index;
            foreach (string address in macAddresses)
            {
                mac = address.Split(':');
                if (mac.Length != 6)
                {
                    mac = address.Split('-');
                }

                macBytes = new byte[6];
                if (mac.Length == 6)
                {                    
                    for (index = 0; index < 6; index++)
                    {
                        macBytes[index] = Convert.ToByte(mac[index], 16);
                    }

                    WOL.SendPacket(IPAddress.Parse(ipAddress), macBytes, port);
                }
                else
                {
                    throw new ArgumentException("Length of MacAddress should be 6 instead of " + mac.Length.ToString());
                }
            }
        }

        /// <summary>
        /// Get Mac address(s) of specificed computer name
        /// </summary>
        /// <param name="computerName"></param>
        /// <returns></returns>
        public static string GetMacAddress(string computerName)
        {
            // Tries three sources in order and stops at the first hit: the TelraRen cache, the
            // Home Server client list, then ARP over the network. Only hits from the last two are
            // written back to the cache under the computer name, so later calls are answered from
            // the cache without asking the network again.
            string macAddress; 

            //get from telraren registry
            bool mRetVal = _GetMacFromTelraRenRegistry(computerName, out macAddress);

            if (!mRetVal)
            {
                //check registry
                mRetVal = _GetMacFromRegistry(computerName, out macAddress);

                //is mac address in local registry?
                if (!mRetVal)
                {
                    //try to get it from network
                    mRetVal = _GetMacFromNetwork(computerName, out macAddress);

                    if (!mRetVal)
                    {
                        // Every source failed; the all-zero string is returned instead of null,
                        // and nothing is cached.
                        return "00:00:00:00:00:00";
                    }
                    else
                    {
                        //write to registry for later use
                        Utility.WriteToRegistry(Utility.TelraRenKey + @"\" + computerName, Utility.MacAddressValue, macAddress, Microsoft.Win32.RegistryValueKind.String);
                        //return it
                        return macAddress;
                    }
                }
                else
                {
                    //write to registry for later use
                    Utility.WriteToRegistry(Utility.TelraRenKey + @"\" + computerName, Utility.MacAddressValue, macAddress, Microsoft.Win32.RegistryValueKind.String);
                    //return it
                    return macAddress;
                }
            }
            else
            {
                return macAddress;
            }
        }

        /// <summary>
        /// Get Server's macaddress
        /// </summary>
        /// <param name="serverName"></param>
        /// <returns></returns>
        public static string GetServerMacAddress(out string serverName)
        {
            // The server name comes from the client registry; if that fails, the out parameter
            // keeps its default "SERVER" and the zero MAC is returned without any lookup.
            string macAddress;

            //get the server name 
            bool mRetVal = _GetServerNameFromClientRegistry(out serverName);
            if (!mRetVal)
            {
                return "00:00:00:00:00:00";
            }

            //check local registry                
            mRetVal = _GetMacFromTelraRenRegistry(serverName, out macAddress);
            //is mac address in local registry?
            if (!mRetVal)
            {
                //get it from network
                mRetVal = _GetMacFromNetwork(serverName, out macAddress);
                //are we lucky and the network could find the server
                if (!mRetVal)
                {
                    return "00:00:00:00:00:00";
                }
                else
                {
                    //write to registry for later use
                    Utility.WriteToRegistry(Utility.TelraRenKey + @"\" + serverName, Utility.MacAddressValue, macAddress, Microsoft.Win32.RegistryValueKind.String);
                    //return it
                    return macAddress;
                }
            }
            else
            {
                // A cached address is checked against the network. If both agree the cache is
                // rewritten with the same value; if they differ the network value is stored for
                // later calls, but this call still returns the cached one. If the network lookup
                // fails, the cached value is returned as is.
                string macAddressFromNetworkIps = "00:00:00:00:00:00";
                mRetVal = _GetMacFromNetwork(serverName, out macAddressFromNetworkIps);
                if (mRetVal)
                {
                    if (macAddress.Equals(macAddressFromNetworkIps))
                    {
                        //write to registry for later use
                        Utility.WriteToRegistry(Utility.TelraRenKey + @"\" + serverName, Utility.MacAddressValue, macAddress, Microsoft.Win32.RegistryValueKind.String);
                    }
                    else
                    {
                        //write to registry for later use
                        Utility.WriteToRegistry(Utility.TelraRenKey + @"\" + serverName, Utility.MacAddressValue, macAddressFromNetworkIps, Microsoft.Win32.RegistryValueKind.String);
                    }
                }
                else
                {
                    return macAddress;
                }
            }
            //return it
            return macAddress;
        }        
        #endregion

        #region Private methods
        /// <summary>
        /// Module name for every log call here; WriteToLog maps it to the aewhsserver.log file.
        /// </summary>
        private const string module = "aeserver";

        /// <summary>
        /// Find the mac address for a computername in the registry
        /// </summary>
        /// <param name="computerName"></param>
        /// <param name="macAddress"></param>
        /// <returns></returns>
        private static bool _GetMacFromRegistry(string computerName, out string macAddress)
        {
            // Scans each subkey of the Home Server client list for a MachineName equal to the
            // computer name, ignoring case, and takes that subkey's MACAddress value; the first
            // match wins. If the client list key is missing, open_key is null, the loop throws,
            // and the catch logs the error and returns false.
            macAddress = "00:00:00:00:00:00";
            try
            {
                bool found = false;
                Microsoft.Win32.RegistryKey open_key = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey(@"SOFTWARE\Microsoft\Windows Home Server\Transport\Clients");
                foreach (string name in open_key.GetSubKeyNames())
                {
                    string macName = Utility.ReadStringFromRegistry(@"SOFTWARE\Microsoft\Windows Home Server\Transport\Clients\" + name, Utility.MachineName);
                    if (macName.Equals(computerName, StringComparison.OrdinalIgnoreCase))
                    {
                        // A matching client without a MACAddress value gives an empty string here,
                        // and found is still true.
                        macAddress = Utility.ReadStringFromRegistry(@"SOFTWARE\Microsoft\Windows Home Server\Transport\Clients\" + name, Utility.MacAddressValue);
                        found = true;
                        break;
                    }
                }
                open_key.Close();
                return found;
            }
            catch (Exception rE)
            {
                Utility.WriteToLog(LogType.Error, module, "_GetMacFromRegistry", @"  Exit>Ouch we crashed while reading the registry! (" + rE.Message + ")");
                return false;
            }
        }


        /// <summary>
        /// Find the servername from the client machine
        /// </summary>
        /// <param name="machineName"></param>
        /// <returns></returns>
        private static bool _GetServerNameFromClientRegistry(out string machineName)
        {
            // This default stays in the out parameter when the Server key is missing.
            machineName = "SERVER";
            try
            {
                Utility.WriteToLog(LogType.Debug, module, "_GetServerNameFromClientRegistry", @"ENTER, get machine name");
                Microsoft.Win32.RegistryKey open_key = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey(@"SOFTWARE\Microsoft\Windows Home Server\Transport\Server");
                if (open_key == null)
                {
                    Utility.WriteToLog(LogType.Debug, module, "_GetServerNameFromClientRegistry", @"Server Registry entry DOES NOT EXIST!");
                    return false;
                }
                // A missing Name value reads as an empty string, and the method still returns true
                // with that empty name.
                machineName = Utility.ReadStringFromRegistry(@"SOFTWARE\Microsoft\Windows Home Server\Transport\Server", Utility.ServerName);
                Utility.WriteToLog(LogType.Debug, module, "_GetServerNameFromClientRegistry", @"Machinename:" + machineName);

                open_key.Close();
                Utility.WriteToLog(LogType.Debug, module, "_GetServerNameFromClientRegistry", @"EXIT");

                return true;
            }
            catch (Exception rE)
            {
                Utility.WriteToLog(LogType.Error, module, "_GetServerNameFromClientRegistry", @"  Exit>Ouch we crashed while reading the registry-1! (" + rE.Message + ")");
                return false;
            }
        }


        /// <summary>
        /// Find the Mac address for a specified computer from the local registry key
        /// </summary>
        /// <param name="computerName"></param>
        /// <param name="macAddress"></param>
        /// <returns></returns>
        private static bool _GetMacFromTelraRenRegistry(string computerName, out string macAddress)
        {
            macAddress = "00:00:00:00:00:00";
            try
            {
                // ReadStringFromRegistry gives an empty string for a missing value, which is the
                // only case reported as not found; it also creates the computer's cache key when
                // that key is absent.
                macAddress = Utility.ReadStringFromRegistry(Utility.TelraRenKey + @"\" + computerName, Utility.MacAddressValue);
                if (macAddress.Length == 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception rE)
            {
                Utility.WriteToLog(LogType.Error, module, "_GetMacFromTelraRenRegistry", "  Exit>Ouch we crashed while reading the telraren registry! (" + rE.Message + ")");
                return false;
            }
        }


        /// <summary>
        /// Find the Mac address for a specified computer through the network
        /// </summary>
        /// <param name="computerName"></param>
        /// <param name="macAddress"></param>
        /// <returns></returns>
        private static bool _GetMacFromNetwork(string computerName, out string macAddress)
        {
            macAddress = "00:00:00:00:00:00";
            try
            {
                Utility.WriteToLog(LogType.Debug, module, "_GetMacFromNetwork", "ENTER");
                IPHostEntry hostEntry = null;

                // A name that does not resolve throws, and the catch turns that into false.
                hostEntry = Dns.GetHostByName(computerName);
                IPAddress[] ipAddresses = hostEntry.AddressList;

                // Stays empty when no address answers, so that nothing is returned as found.
                macAddress = String.Empty;
                foreach (IPAddress ia in ipAddresses)
                {
                    byte[] mac = new byte[6];
                    int len = mac.Length;
                    // Each resolved address is queried in turn, and a nonzero return skips it.
                    // Every address that answers overwrites macAddress, so the last one wins. An
                    // IPv6 entry makes the Address property throw, which ends the whole lookup
                    // with false.
                    if (NativeDll.SendARP((int)ia.Address, 0, mac, ref len) != 0)
                    {
                        continue;
                    }
                    // BitConverter writes the six bytes as uppercase hex joined by dashes, e.g.
                    // "00-1A-2B-3C-4D-5E", a form the SendWOLPacket parsers accept.
                    macAddress = BitConverter.ToString(mac, 0, 6);
                }

                Utility.WriteToLog(LogType.Debug, module, "_GetMacFromNetwork", "EXIT>Mac address Network:" + macAddress);
                //all ok
                if (macAddress.Length == 0)
                {
                    return false;
                }

                return true;
            }
            catch (Exception rE)
            {
                Utility.WriteToLog(LogType.Error, module, "_GetMacFromNetwork", "  Exit>Ouch we crashed while trying to get the mac address via the windows api! (" + rE.Message + ")");
                return false;
            }
        }


        /// <summary>
        /// Send a UDP packet
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="macAddress"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        private static int SendPacket(IPAddress ipAddress, byte[] macAddress, int port)
        {
            Utility.WriteToLog(LogType.Debug, module, "SendPacket", "ENTER");
            UdpClient c = new UdpClient();
            try
            {
                c.Connect(ipAddress, port);

                // A magic packet is 102 bytes: six 0xFF bytes, then the six-byte MAC repeated
                // sixteen times.
                byte[] datagram = new byte[17 * 6];

                // 6 times 0xFF
                for (int j = 0; j < 6; ++j)
                {
                    datagram[j] = 0xFF;
                }

                // 16 times Mac Address
                for (int i = 1; i <= 16; ++i)
                {
                    // Copy i starts at offset i*6, so the copies fill bytes 6 to 101; with i=16
                    // they are bytes 96 to 101.
                    for (int j = 0; j < 6; ++j)
                    {
                        datagram[i * 6 + j] = macAddress[j];
                    }
                }
                Utility.WriteToLog(LogType.Debug, module, "SendPacket", "Send now...");
                // Returns the number of bytes sent, 102 when the whole datagram goes out; the
                // SendWOLPacket callers ignore it.
                return c.Send(datagram, datagram.Length);
            }
            finally
            {
                // Closes the socket whether the send succeeds or throws.
                c.Close();
            }
        }
        #endregion
    }
}
