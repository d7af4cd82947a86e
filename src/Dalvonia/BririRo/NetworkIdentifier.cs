/*
 * Tracks a speed figure for each network, keyed by the hardware address of the default gateway, so
 * each network the machine joins keeps its own value across runs. GetAndUpdateNetworkSpeed drives
 * the flow: GetCurrentMAC finds the first gateway of an interface that is up and asks the Windows
 * ARP API for its address. The resulting string looks up or creates an entry in the _networks
 * dictionary. The constructor runs LoadNetworks first, which fills that dictionary from the XML
 * file named in the settings, and every change is written back through SaveNetworks. File and
 * network failures are swallowed rather than thrown.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net;
using System.Runtime.InteropServices;

namespace BririRo
{
    class NetworkIdentifier
    {
        /// <summary>
        /// Native ARP request from iphlpapi.dll; it returns 0 on success and writes up to
        /// macAddressLength bytes of the resolved hardware address into macAddress.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        public static extern int SendARP(uint destIP, uint srcIP, byte[] macAddress, ref uint macAddressLength);

        /// <summary>
        /// Returns the 6-byte hardware address resolved for an IPv4 address, or null if SendARP
        /// reports an error or any step throws.
        /// </summary>
        public static byte[] GetMacAddress(System.Net.IPAddress address)
        {
            byte[] mac = new byte[6];

            try
            {
                uint length = (uint)mac.Length;
                byte[] addressBytes = address.GetAddressBytes();

                int ret = SendARP(
                    (((uint)addressBytes[3]) << 24) +
                    (((uint)addressBytes[2]) << 16) +
                    (((uint)addressBytes[1]) << 8) +
                    (((uint)addressBytes[0])),
                    0x0,
                    mac,
                    ref length);

                if (ret != 0)
                {
                    mac = null;
                }
            }
            catch (Exception)
            {
                mac = null;
            }

            return mac;
        }

        /// <summary>
        /// Walks interfaces in the order the system reports them and returns the first gateway of
        /// the first interface that is up and has one, or null when none is found; an exception
        /// from one interface skips only that interface.
        /// </summary>
        public System.Net.IPAddress GetDefaultGateway()
        {            
            System.Net.IPAddress add = null;
            try
            {              
                foreach (System.Net.NetworkInformation.NetworkInterface n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    try
                    {                        
                        if (n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                        {
                            foreach (System.Net.NetworkInformation.GatewayIPAddressInformation d in n.GetIPProperties().GatewayAddresses)
                            {                                
                                add = d.Address;
                                break;
                            }

                            // Only the first gateway is taken, and this break stops at the first
                            // interface that supplied one, so later interfaces never overwrite it.
                            if (add != null)
                            {
                                break;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {

            }

            return add;
        }

        static DateTime LastIPCheck = DateTime.MinValue;
        string _currentAddress;

        /// <summary>
        /// returns the mac address of the default gateway
        /// </summary>
        string GetCurrentMAC()
        {
            // An empty string signals failure at either step, and GetAndUpdateNetworkSpeed then
            // treats the network as unknown.
            IPAddress add = GetDefaultGateway();
            if (add == null)
            { return ""; }

            byte[] mac = GetMacAddress(add);
            if (mac == null)
            { return ""; }

            // BitConverter.ToString writes the six bytes as two-digit uppercase hex pairs joined
            // by hyphens; this string is both the dictionary key and the MAC stored in the file.
            _currentAddress = BitConverter.ToString(mac);
            LastIPCheck = DateTime.Now;

            if (_currentAddress == null)
               { return ""; }
            return _currentAddress.ToString();
        }

        Dictionary<string, NetworkInfo> _networks;
        /// <summary>
        /// Rebuilds _networks from the XML list. The dictionary is created before the file check,
        /// so it is not null afterwards even when the file is missing or unreadable. With duplicate
        /// MAC entries the first in the file wins, and an exception stops loading but keeps the
        /// entries added so far.
        /// </summary>
        void LoadNetworks()
        {
            var settings = Dalvonia.Settings.GetInstance();

            _networks = new Dictionary<string, NetworkInfo>();
            List<NetworkInfo> networks = new List<NetworkInfo>();
            if (!System.IO.File.Exists(settings._DalvoniaPaths.NetworkInfoPath))
            { return; }

            try
            {
                XmlSerializer serializer = new XmlSerializer(networks.GetType());
                using (StreamReader reader = new StreamReader(settings._DalvoniaPaths.NetworkInfoPath))
                {
                    networks = (List<NetworkInfo>)serializer.Deserialize(reader);
                    foreach (var network in networks)
                    {
                        if (!_networks.ContainsKey(network.MAC))
                        {
                            _networks.Add(network.MAC, network);
                        }
                    }
                }
            }
            catch
            {

            }
        }

        public NetworkIdentifier()
        {
            // Loading here is what gives GetAndUpdateNetworkSpeed a dictionary to lock on.
            LoadNetworks();
        }

        /// <summary>
        /// gets the current speed of the network and returns in bytes / second
        /// </summary>
        public long GetAndUpdateNetworkSpeed(long currentSpeed)
        {
            // Returns the larger of currentSpeed and the stored figure for this network, storing
            // any new maximum, e.g. stored 500 and current 300 returns 500, while current 800
            // stores and returns 800.
            string MAC = GetCurrentMAC();
            if (string.IsNullOrEmpty(MAC))
            {
                return currentSpeed;
            }
            long bandwidth = currentSpeed;
            // The lock spans the lookup, the update and the file write, so calls on this instance
            // do not interleave their dictionary changes or saves.
            lock (_networks)
            {
                if (!_networks.ContainsKey(MAC))
                {
                    // First sighting of a network: its current speed becomes the baseline and the
                    // 7-day period starts now.
                    NetworkInfo network = new NetworkInfo() { LastReset = DateTime.Now, MAC = MAC, SPDBYTES = currentSpeed };
                    _networks[MAC] = network;
                    SaveNetworks();
                }
                else
                {
                    NetworkInfo network = _networks[MAC];
                    // A nonzero forced cap disables the weekly reset, so the stored maximum then
                    // only grows.
                    ulong value = Dalvonia.Settings.GetInstance()._OnlineSettings.GetForcedCapSpeedinBytes();

                    // When no forced speed cap is set, the saved speed is reset every 7 days.
                    // This allow us to adjust dynamically the speed based on the last network traffic
                        if ((DateTime.Now - network.LastReset).TotalDays >= 7 && value == 0) {
                            // The reset is checked before the maximum, so once 7 days have passed
                            // even a lower current speed replaces the stored one, e.g. stored 800
                            // and current 300 returns 300.
                            network.SPDBYTES = currentSpeed;
                            network.LastReset = DateTime.Now;
                            _networks[network.MAC] = network;
                            SaveNetworks();
                            return bandwidth;
                         }
                        else if (currentSpeed > network.SPDBYTES)
                        {
                            network.SPDBYTES = currentSpeed;
                            _networks[network.MAC] = network;
                            SaveNetworks();
                            return bandwidth;
                        }

                        // No reset is due and the current speed is not above the stored one, so
                        // the stored maximum is returned and nothing is saved.
                        bandwidth = network.SPDBYTES;
                }
            }
            return bandwidth;
        }

        /// <summary>
        /// Overwrites the settings file with every entry in _networks; serialization and I/O errors
        /// are ignored, leaving the in-memory values ahead of the file. It is called only while
        /// GetAndUpdateNetworkSpeed holds the lock.
        /// </summary>
        void SaveNetworks()
        {
            var settings = Dalvonia.Settings.GetInstance();
            try
            {
                List<NetworkInfo> networks = new List<NetworkInfo>(_networks.Values);
                XmlSerializer serializer = new XmlSerializer(networks.GetType());
                using (StreamWriter writer = new StreamWriter(settings._DalvoniaPaths.NetworkInfoPath))
                {
                    serializer.Serialize(writer, networks);
                }
            }
            catch (Exception)
            {
            }
        }

    }
}
