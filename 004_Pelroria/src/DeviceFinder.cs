/*
 * Finds compatible devices on a background thread and reports them through the DeviceFound and
 * FindComplete events. FindDevices starts FindThread. FindThread rebuilds AdapterList from the
 * machine's active network interfaces, queries the built-in wireless module, and optionally scans
 * Bluetooth radios. It then broadcasts a UDP discovery request on each adapter and also sends that
 * request to each saved favorite address. Results from all sources are merged into one list keyed
 * by WiFi hardware address, then filtered and raised one by one. FindLocalDevices and
 * FindFavoriteDevices set the shared _socket field that DiscoverDevices uses, and they hold a
 * named mutex while they do.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows.Forms;

using Pelroria.Network;

namespace Pelroria
{
    /// <summary>
    /// Raises DeviceFound once per accepted device and FindComplete once per search, both from the
    /// search thread rather than the caller's thread, so WinForms handlers must marshal to the UI
    /// thread themselves.
    /// </summary>
    public class DeviceFinder
    {
        #region Ctor

        public DeviceFinder(int oemId, string bluetoothDeviceNamePrefix, string rp1210VendorId, IFavoritesManager manager)
        {
            // A named mutex is visible to other processes on the machine, so searches by any
            // instance that uses this name are serialized, not just searches within this object.
            _mtxAdapterSearch = new Mutex(false, "AdapterSearchMutex");
            _oemId = oemId;
            _bluetoothDeviceNamePrefix = bluetoothDeviceNamePrefix;
            // Only the vendor id is checked here; a null manager is not caught until FindThread
            // calls LoadFavorites on it.
            _rp1210VendorId = rp1210VendorId ?? throw new ArgumentNullException("rp1210VendorId");
            _favoritesManager = manager;
        }
        #endregion

        #region Methods
        // enumerate all network interfaces
        private void InitNetworkInterfaceList()
        {
            // The report is built for the whole run and written to the diagnostics form in one
            // piece, or written partially if an exception cuts the loop short.
            StringBuilder sb = new StringBuilder();
            List<NetworkInterface> adapters = new List<NetworkInterface>();

            // Clearing first means every search starts from the interfaces present at that moment;
            // adapters found by an earlier search are not kept.
            AdapterList.Clear();
            IPGlobalProperties globalProperties = IPGlobalProperties.GetIPGlobalProperties();
            adapters.AddRange(NetworkInterface.GetAllNetworkInterfaces());
            sb.Append("Interface information for " + globalProperties.HostName + "." + globalProperties.DomainName);
            sb.AppendLine();
            sb.Append(string.Format("  Operating System......................... : {0}", Environment.OSVersion));
            sb.AppendLine();
            sb.Append(string.Format("  Number of interfaces .................... : {0}", adapters.Count));
            sb.AppendLine();
            try
            {
                // The host's own address list is used further down to find each adapter's Index;
                // if this lookup throws, the outer catch ends the enumeration with no adapters
                // added.
                IPHostEntry hostEntry = Dns.GetHostEntry(globalProperties.HostName);
                foreach (NetworkInterface adapter in adapters)
                {
                    AdapterInfo adapterInfo = new AdapterInfo(adapter);
                    IPInterfaceProperties ipProperties = adapter.GetIPProperties();

                    sb.AppendLine();
                    sb.AppendLine(adapter.Description);
                    sb.AppendLine(string.Empty.PadLeft(adapter.Description.Length, '='));
                    sb.AppendLine("  Interface Name .......................... : " + adapter.Name);
                    sb.AppendLine(string.Format("  Interface Type .......................... : {0}", adapter.NetworkInterfaceType));
                    // This placeholder stays in the report unless the adapter reports exactly six
                    // address bytes; any failure while reading the address is swallowed so that
                    // one adapter cannot stop the listing.
                    string strPhysicalAddress = "0:0:0:0:0:0";
                    try
                    {
                        // get bytes from address
                        PhysicalAddress pa = adapter.GetPhysicalAddress();
                        byte[] bytes = pa.GetAddressBytes();
                        if (bytes != null)
                        {
                            int nLength = bytes.GetLength(0);
                            if (nLength == 6)
                            {
                                strPhysicalAddress = string.Format("{0:X02}:{1:X02}:{2:X02}:{3:X02}:{4:X02}:{5:X02}", bytes[0], bytes[1], bytes[2], bytes[3], bytes[4], bytes[5]);
                            }
                        }
                    }
                    catch
                    {
                    }

                    sb.AppendLine("  Physical Address ........................ : " + strPhysicalAddress);
                    sb.AppendLine(string.Format("  Operational Status ...................... : {0}", adapter.OperationalStatus));

                    // Only adapters that are up, and are neither loopback nor tunnel interfaces,
                    // get their IP details listed and can be added to AdapterList.
                    if (adapter.OperationalStatus == OperationalStatus.Up)
                    {
                        if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        {
                            sb.AppendLine();
                            sb.AppendLine("  This interface was identified as a Loopback (ignored).");
                        }
                        else if (adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                        {
                            sb.AppendLine();
                            sb.AppendLine("  This interface was identified as a Tunnel (ignored).");
                        }
                        else
                        {
                            try
                            {
                                if (ipProperties.UnicastAddresses.Count > 0)
                                {
                                    string leader = "  IP Address .............................. : ";
                                    foreach (UnicastIPAddressInformation ip in ipProperties.UnicastAddresses)
                                    {
                                        sb.AppendLine(string.Format("{0}{1}", leader, ip.Address));
                                        // After the first address the label is replaced by spaces
                                        // of the same width, so later addresses line up under the
                                        // first value; the DHCP, DNS and WINS lists below use the
                                        // same pattern.
                                        leader = string.Empty.PadLeft(leader.Length, ' ');
                                    }
                                }
                                else
                                {
                                    sb.AppendLine("  IP Address .............................. : No Unicast Address Detected");
                                }
                            }
                            catch
                            {
                                sb.AppendLine("  IP Address .............................. : No Unicast Address Detected");
                            }
                            string ipVersions = string.Empty;
                            if (adapter.Supports(NetworkInterfaceComponent.IPv4))
                            {
                                ipVersions = "IPv4";
                            }
                            if (adapter.Supports(NetworkInterfaceComponent.IPv6))
                            {
                                if (ipVersions.Length > 0)
                                {
                                    ipVersions += " ";
                                }
                                ipVersions += "IPv6";
                            }
                            sb.AppendLine("  IP Version .............................. : " + ipVersions);
                            sb.AppendLine("  DNS Suffix .............................. : " + ipProperties.DnsSuffix);
                            // IPv4 properties are read only when the adapter supports IPv4,
                            // because GetIPv4Properties has nothing to return otherwise.
                            if (adapter.Supports(NetworkInterfaceComponent.IPv4))
                            {
                                IPv4InterfaceProperties ipv4 = ipProperties.GetIPv4Properties();
                                sb.AppendLine(string.Format("  DHCP Enabled............................. : {0}", ipv4.IsDhcpEnabled));
                                string leader;
                                if (ipv4.IsDhcpEnabled)
                                {
                                    IPAddressCollection dhcpServers = ipProperties.DhcpServerAddresses;
                                    if (dhcpServers.Count > 0)
                                    {
                                        leader = "  DHCP Servers ............................ : ";
                                        foreach (IPAddress address in dhcpServers)
                                        {
                                            sb.AppendLine(string.Format("{0}{1}", leader, address));
                                            leader = string.Empty.PadLeft(leader.Length, ' ');
                                        }
                                    }
                                }
                                if (ipProperties.IsDynamicDnsEnabled)
                                {
                                    IPAddressCollection dns = ipProperties.DnsAddresses;
                                    if (dns.Count > 0)
                                    {
                                        leader = "  DNS Servers ............................. : ";
                                        foreach (IPAddress address in dns)
                                        {
                                            sb.AppendLine(string.Format("{0}{1}", leader, address));
                                            leader = string.Empty.PadLeft(leader.Length, ' ');
                                        }
                                    }
                                }
                                sb.AppendLine(string.Format("  MTU...................................... : {0}", ipv4.Mtu));

                                if (ipv4.UsesWins)
                                {
                                    IPAddressCollection wins = ipProperties.WinsServersAddresses;
                                    if (wins.Count > 0)
                                    {
                                        leader = "  WINS Servers ............................ : ";
                                        foreach (IPAddress address in wins)
                                        {
                                            if (!address.ToString().Equals("0.0.0.0"))
                                            {
                                                sb.AppendLine(string.Format("{0}{1}", leader, address));
                                                leader = string.Empty.PadLeft(leader.Length, ' ');
                                            }
                                        }
                                    }
                                }
                            }
                            sb.AppendLine(string.Format("  DNS Enabled ............................. : {0}", ipProperties.IsDnsEnabled));
                            sb.AppendLine(string.Format("  Dynamically Configured DNS .............. : {0}", ipProperties.IsDynamicDnsEnabled));

                            // These will throw an exception (PlatformNotSupportException) if the platform is not supported.
                            // See: http://support.microsoft.com/?scid=kb%3Ben-us%3B322767&x=8&y=15 for more info
                            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(5, 1))
                            {
                                sb.AppendLine(string.Format("  Receive Only ............................ : {0}", adapter.IsReceiveOnly));
                                sb.AppendLine(string.Format("  Multicast ............................... : {0}", adapter.SupportsMulticast));
                            }
                            // An adapter without a hardware address in AdapterInfo is reported but
                            // never added to the search list.
                            if (!String.IsNullOrEmpty(adapterInfo.HardwareAddress))
                            {
                                // find the proper adapter index
                                for (int i = 0; i < hostEntry.AddressList.Length; i++)
                                {
                                    // Index becomes the position of the first IPv4 entry in the
                                    // host's address list that equals the adapter's address; the
                                    // search stops at that first match.
                                    if ((hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork) &&
                                        hostEntry.AddressList[i].Equals(adapterInfo.IPAddress))
                                    {
                                        adapterInfo.Index = i;
                                        break;
                                    }
                                }
                                // Only adapters whose Index ends up other than -1 are searched
                                // later by FindThread.
                                if (adapterInfo.Index != -1)
                                {
                                    AdapterList.Add(adapterInfo);
                                }
                            }
                        }
                    }
                }
                sb.AppendLine();
                sb.AppendLine(string.Format("  Found {0} active Network Connection(s).", AdapterList.Count));
                WriteDiag(sb.ToString());
            }
            catch (Exception ex)
            {
                // The partial report is flushed before the error so the log shows how far
                // enumeration got; the message box is shown from the search thread.
                WriteDiag(sb.ToString());
                string strTemp = "Error initializing network interfaces:" + Environment.NewLine + ex.Message;
                WriteDiag(strTemp);
                MessageBox.Show(strTemp, "Interface", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Created lazily on first access and reused; InitNetworkInterfaceList clears and refills
        /// the same list instance.
        /// </summary>
        public List<AdapterInfo> AdapterList => _lstAdapterInfoList ?? (_lstAdapterInfoList = new List<AdapterInfo>());

        public event DeviceFoundHandler DeviceFound;
        public event FindCompleteHandler FindComplete;

        #region EventHandlers
        private void FireAddDevice(IWiFiSettings deviceSettings)
        {
            // Runs the handlers on whichever thread calls this, which is the search thread.
            DeviceFound?.Invoke(settings: deviceSettings);
        }

        private void FireFindComplete()
        {
            FindComplete?.Invoke(finder: this);
        }

        private bool InDeviceList(IWiFiSettings deviceSettings, IEnumerable<IWiFiSettings> list)
        {
            // Devices are treated as the same when their WiFi hardware addresses are equal; the
            // comparison is ordinal string equality.
            return list.Any(d => deviceSettings.WiFiHardwareAddress == d.WiFiHardwareAddress);
        }

        /// <summary>
        /// Merges one device into the combined list by WiFi hardware address. A device already
        /// present is replaced only when the new copy is Online and the stored copy is not. For
        /// example, an entry first seen as Unreachable through one adapter is replaced by an Online
        /// reply through another. Returns true only when the device was appended, which FindThread
        /// uses to count new devices.
        /// </summary>
        private bool AddDeviceToAllAdaptersDeviceList(IWiFiSettings deviceSettings, ref List<IWiFiSettings> list)
        {
            bool bFound = false;
            bool bAdded = false;
            for (int i = 0; i < list.Count; ++i)
            {
                if (deviceSettings.WiFiHardwareAddress == list[i].WiFiHardwareAddress)
                {
                    bFound = true;
                    if (deviceSettings.OnlineStatus == OnlineStatus.Online &&
                        list[i].OnlineStatus != OnlineStatus.Online)
                    {
                        list[i] = deviceSettings;
                    }
                    break;
                }
            }
            if (!bFound)
            {
                list.Add(deviceSettings);
                bAdded = true;
            }
            return bAdded;
        }

        /// <summary>
        /// Called to start looking for devices.
        /// </summary>
        public void FindDevices()
        {
            // Both events are required because FindThread raises them without checking for null
            // subscribers.
            if (DeviceFound == null || FindComplete == null)
            {
                throw new ApplicationException("The DeviceFound and FindComplete events must be assigned.");
            }

            // A search that is still running is left to finish, and its events answer this call
            // too; a second thread would rebuild AdapterList while the first walks it.
            if (_finderThread != null && _finderThread.IsAlive)
            {
                return;
            }

            // find devices in a separate thread
            _finderThread = new Thread(FindThread)
            {
                IsBackground = true
            };
            _finderThread.Start();
        }
        #endregion

        /// <summary>
        /// Thread to search for devices.
        /// </summary>
        private void FindThread()
        {
            WriteDiag("Search Started....");
            List<IWiFiSettings> completeDeviceList = new List<IWiFiSettings>();
            // AdapterList must be rebuilt before the per-adapter loop below, since that loop walks
            // it.
            InitNetworkInterfaceList();
            if (AdapterList.Count > 0)
            {
                WriteDiag("  Searching Network Connection(s) for adapters:");
            }

            //Murata Built-in WiFi
            try
            {
                // The built-in module is queried before any network search. Any exception skips it
                // silently, so a machine without the module still runs the rest of the search.
                Murata1ZMSettings nsiSettings = new Murata1ZMSettings();
                Murata1ZMDevice device = new Murata1ZMDevice(_rp1210VendorId, nsiSettings);
                // The configuration call is waited on synchronously because the settings it fills
                // are read a few lines below.
                device.GetConfigurationAsync().Wait();
                device.ReadWirelessModuleMacAddressAndVersionInfo(
                    deviceName: out string devName,
                    wifiMacAddress: out string devAddr,
                    wifiDriverVersion: out string wifiDriverVersion,
                    wirelessFirmwareVersion: out string wirelessFirmwareVersion,
                    bluetoothMacAddress: out string bluetoothAddr,
                    bluetoothDriverVersion: out string bluetoothDriverVersion);

                nsiSettings.OEMID = _oemId;
                // Only these two security types change OnlineStatus; for any other type the
                // settings keep whatever status they already carry.
                switch (nsiSettings.SecurityType)
                {
                    case SecurityType.Bluetooth:
                        nsiSettings.OnlineStatus = OnlineStatus.Bluetooth;
                        break;
                    case SecurityType.Disabled:
                        nsiSettings.OnlineStatus = OnlineStatus.Usb;
                        break;
                }

                nsiSettings.DeviceName = devName;
                nsiSettings.WirelessFirmwareVersion = wirelessFirmwareVersion;
                nsiSettings.BluetoothHardwareAddress = bluetoothAddr;
                nsiSettings.BluetoothDriverVersion = bluetoothDriverVersion;
                nsiSettings.WiFiHardwareAddress = devAddr;
                nsiSettings.WiFiDriverVersion = wifiDriverVersion;
                // The address reported depends on the module's mode: the access-point address in
                // access-point mode, otherwise the station address.
                nsiSettings.IPAddress = (device.Settings.DeviceMode == DeviceMode.AccessPoint) ?
                    device.Settings.AccessPointIpAddress : device.Settings.StationIpAddress;
                // A module that is set up for Bluetooth is not added here; Bluetooth devices come
                // only from the radio scan below, and only when a name prefix is configured.
                if (nsiSettings.SecurityType != SecurityType.Bluetooth)
                {
                    completeDeviceList.Add(nsiSettings);
                }
            }
            catch (Exception )
            {
            }

            // The radio scan is skipped entirely when no prefix is given.
            if (!string.IsNullOrEmpty(_bluetoothDeviceNamePrefix))
            {
                List<BluetoothRadio> radios = BluetoothRadio.FindAllRadios();
                try
                {
                    foreach (BluetoothRadio bluetoothRadio in radios)
                    {
                        BluetoothDevice[] devices = bluetoothRadio.FindAllDevices(false, false, true, false, false, 5);
                        foreach (BluetoothDevice device in devices)
                        {
                            // Contains is an ordinal, case-sensitive match, so the prefix may
                            // appear anywhere in the device name, and a device with a null name
                            // throws and ends the scan.
                            if (device.Name.Contains(_bluetoothDeviceNamePrefix))
                            {
                                Murata1ZMSettings nsiSettings = new Murata1ZMSettings();
                                nsiSettings.OEMID = _oemId;
                                nsiSettings.OnlineStatus = OnlineStatus.Bluetooth;
                                nsiSettings.SecurityType = SecurityType.Bluetooth;
                                nsiSettings.DeviceName = device.Name;
                                nsiSettings.BluetoothHardwareAddress = device.AddressString;
                                completeDeviceList.Add(nsiSettings);
                            }
                        }
                    }
                }
                catch (Exception )
                {
                }
                finally
                {
                    // Radios are disposed in finally so they are released even when a scan throws
                    // part way through.
                    foreach (BluetoothRadio bluetoothRadio in radios)
                    {
                        bluetoothRadio.Dispose();
                    }
                }
            }
            int nTotalDevices = 0;
            int nFound = 0;

            // Favorites are loaded once and reused for every adapter.
            var favoriteList = _favoritesManager.LoadFavorites().ToArray();
            foreach (AdapterInfo nic in AdapterList)
            {
                WriteDiag("    Searching interface " + nic.Description);
                var deviceList = FindLocalDevices(nic);
                deviceList.AddRange(FindFavoriteDevices(nic, favoriteList));
                // Count runs the merge for every device in the list, because its predicate has a
                // side effect; the running total therefore counts only devices newly added to the
                // combined list, not duplicates seen on several adapters.
                nTotalDevices += deviceList.Count(device => AddDeviceToAllAdaptersDeviceList(device, ref completeDeviceList));
            }
            foreach (IWiFiSettings device in completeDeviceList)
            {
                // A device is raised when it is Unreachable, whatever its OEMID, or when its OEMID
                // matches this finder's. For example, with _oemId 5 an Online device with OEMID 7
                // is skipped, while an Unreachable one with OEMID 7 is raised.
                if (device.OnlineStatus != OnlineStatus.Unreachable &&
                    device.OEMID != _oemId)
                {
                    continue;
                }
                ++nFound;
                FireAddDevice(device);
            }
            WriteDiag(string.Format("  Found: {0} compatible device(s), {1} adapter(s).", nFound, nTotalDevices));
            WriteDiag("Search Finished.");
            WriteDiag(string.Empty.PadLeft(80, '=') + Environment.NewLine);
            // FindComplete fires after every DeviceFound call, even when nothing was found.
            FireFindComplete();
        }

        public void TraceBytes(byte[] data, string strHeader)
        {
        }

        /// <summary>
        /// query for the specific NSI NET devices
        /// </summary>
        private List<IWiFiSettings> FindLocalDevices(AdapterInfo nic)
        {
            List<IWiFiSettings> nsiNetDevices = new List<IWiFiSettings>();
            // Waits up to ten seconds for the shared mutex; on timeout the user is warned and an
            // empty list is returned without touching the socket.
            if (!_mtxAdapterSearch.WaitOne(10000, false))
            {
                MessageBox.Show("Network interface is not responding.", "Not Responding", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return nsiNetDevices;
            }
            try
            {
                try
                {
                    // The socket is bound to this adapter's address with broadcast enabled, so the
                    // broadcast request leaves through this interface.
                    _socket = CreateUdpSocket(nic.IPAddress, 0, true);
                }
                catch (Exception )
                {
                }
                if (_socket == null)
                {
                    WriteDiag("      Unable to create socket for " + nic.Description);
                    return nsiNetDevices;
                }
                // The reply loop in DiscoverDevices uses the _socket field set just above, so this
                // assignment must come first.
                nsiNetDevices = DiscoverDevices(nic, IPAddress.Broadcast);
            }
            catch (SocketException e)
            {
                WriteDiag("  Socket Exception " + e.Message);
            }
            catch (Exception e)
            {
                WriteDiag("  Exception: " + e.Message);
            }
            finally
            {
                // The finally block runs on the early return above as well, so the mutex is always
                // released after a successful wait; ReleaseSocket does nothing when the socket is
                // null.
                ReleaseSocket(_socket);
                _mtxAdapterSearch.ReleaseMutex();
            }
            return nsiNetDevices;
        }

        /// <summary>
        /// query for the specific NSI NET devices
        /// </summary>
        /// <returns>Returns a list of NSI NET devices</returns>
        private List<IWiFiSettings> FindFavoriteDevices(AdapterInfo nic, string[] favoriteList)
        {
            // Sends the discovery request directly to each favorite address through this adapter.
            // A string that IPAddress.Parse rejects throws into the general catch, which stops the
            // remaining favorites but keeps the devices already collected.
            List<IWiFiSettings> nsiNetDevices = new List<IWiFiSettings>();
            if (favoriteList == null)
            {
                return nsiNetDevices;
            }
            if (favoriteList.Length == 0)
            {
                return nsiNetDevices;
            }
            if (!_mtxAdapterSearch.WaitOne(10000, false))
            {
                MessageBox.Show("Network interface is hung.", "Hung", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return nsiNetDevices;
            }
            try
            {
                try
                {
                    // Unlike the local search, broadcast is not enabled, because every favorite
                    // request is unicast.
                    _socket = CreateUdpSocket(nic.IPAddress, 0, false);
                }
                catch (Exception )
                {
                }
                if (_socket == null)
                {
                    WriteDiag(string.Format("      Unable to create socket for {0}", nic.IPAddress));
                    return nsiNetDevices;
                }
                foreach (var strIp in favoriteList)
                {
                    // Each favorite gets its own listen period, so a search takes at least two
                    // seconds per favorite per adapter.
                    nsiNetDevices.AddRange(DiscoverDevices(nic, IPAddress.Parse(strIp)));
                }
            }
            catch (SocketException e)
            {
                WriteDiag("  Socket Exception " + e.Message);
            }
            catch (Exception e)
            {
                WriteDiag("  Exception: " + e.Message);
            }
            finally
            {
                ReleaseSocket(_socket);
                _mtxAdapterSearch.ReleaseMutex();
            }
            return nsiNetDevices;
        }

        /// <summary>
        /// search for devices given the parameters
        /// </summary>
        private List<IWiFiSettings> DiscoverDevices(AdapterInfo nic, IPAddress remoteAddress)
        {
            // Sends one request and collects replies until two seconds pass with no data. Each
            // valid reply is parsed, tagged with the adapter it came through, and marked
            // Unreachable when it lies outside that adapter's subnet. Duplicates within one call
            // are dropped by WiFi hardware address.
            List<IWiFiSettings> nsiNetDevices = new List<IWiFiSettings>();
            int poll = 2000000; // microseconds -> 2 seconds
            byte[] sendPayload =
            {
                0x00, 0x00, 0x00, 0xF6 // discovery request
            };
            // The payload above and this port are fixed for every request, whether broadcast or
            // unicast.
            EndPoint remoteEndPoint = new IPEndPoint(remoteAddress, 30718);            
            try
            {
                // A failed send is only logged; the loop below still listens, so replies that
                // arrive anyway are collected.
                _socket.SendTo(sendPayload, remoteEndPoint);
                TraceBytes(sendPayload, "(" + (remoteEndPoint as IPEndPoint)?.Address + ") Tx: ");
            }
            catch (Exception ex)
            {
                WriteDiag("      Unable to send message to remote endpoint " + remoteEndPoint);
                WriteDiag("      Exception: " + ex.Message);
            }
            // now receive on the UDP layer
            while (true)
            {
                try
                {
                    // poll to see if there is data to receive
                    if (!_socket.Poll(poll, SelectMode.SelectRead))
                    {
                        break; // no more NSI devices on this network
                    }

                    // we have data
                    byte[] receiveBuffer = new byte[8192];
                    EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                    // ReceiveFrom fills ep with the sender's address, which Parse receives along
                    // with the raw buffer.
                    int receivedBytes = _socket.ReceiveFrom(receiveBuffer, ref ep);
                    if (receivedBytes > 0)
                    {
                        byte[] buff = new byte[receivedBytes];
                        Array.Copy(receiveBuffer, buff, receivedBytes);
                        TraceBytes(buff, string.Format("({0}) Rx ({1:D4}): ", (ep as IPEndPoint)?.Address, receivedBytes));
                    }
                    // look for the proper signature
                    if ((receivedBytes >= 78) && (receiveBuffer[0] == 0) && (receiveBuffer[1] == 0xF7))
                    {
                        Murata1ZMSettings settings = new Murata1ZMSettings();
                        settings.Parse((ep as IPEndPoint)?.Address, receiveBuffer);
                        settings.AdapterInfo = nic;
                        if (!IsAddressWithinSubnet(nic, settings.IPAddress))
                        {
                            settings.OnlineStatus = OnlineStatus.Unreachable;
                        }
                        if (!InDeviceList(settings, nsiNetDevices))
                        {
                            nsiNetDevices.Add(settings);
                            WriteDiag(string.Format("      Valid Response From {0} {1}", ep, settings.WiFiHardwareAddress));
                        }
                    }
                    else
                    {
                        WriteDiag(string.Format("      Invalid Response From {0}", ep));
                    }
                }
                catch (SocketException e)
                {
                    // Errors inside the loop are logged and the loop continues, so only a poll
                    // timeout ends it.
                    WriteDiag("  In Search Loop: Exception " + e.Message);
                }
                catch (Exception e)
                {
                    WriteDiag("  In Search Loop: Exception " + e.Message);
                }
            }
            return nsiNetDevices;
        }

        /// <summary>
        /// does an address reside on the same subnet as the network adapter? if not something is wrong!
        /// </summary>
        private bool IsAddressWithinSubnet(AdapterInfo nic, IPAddress addr)
        {
            // masked out portion of our network adapter
            IPAddress maskedNic = MaskedAddress(nic.Subnet, nic.IPAddress);
            // masked out portion of the device
            IPAddress maskedAddr = MaskedAddress(nic.Subnet, addr);
            return maskedNic.Equals(maskedAddr);
        }

        /// <summary>
        /// private utility function
        /// </summary>
        private IPAddress MaskedAddress(IPAddress addr, IPAddress mask)
        {
            // ANDs two addresses bit by bit, so the order of the arguments does not change the
            // result. When the byte lengths differ, for example an IPv4 address with an IPv6 mask,
            // no masking is done and the first address comes back unchanged.
            byte[] addrBytes = addr.GetAddressBytes();
            BitArray addrBits = new BitArray(addrBytes);
            BitArray maskBits = new BitArray(mask.GetAddressBytes());
            if (addrBits.Length == maskBits.Length) // ipv4 compatibility
            {
                addrBits.And(maskBits);
                addrBits.CopyTo(addrBytes, 0);
            }
            if (addrBytes.Length == 4) // ipv4
            {
                // The four bytes are converted to an integer and back with the same host byte
                // order, so the octets keep their positions.
                return new IPAddress(BitConverter.ToUInt32(addrBytes, 0));
            }
            return new IPAddress(addrBytes); // we'll assume ipv6 anyway...
        }

        /// <summary>
        /// create a udp communications socket
        /// </summary>
        private Socket CreateUdpSocket(IPAddress nicAddress, int nLocalPort, bool bBroadcast)
        {
            if (nicAddress == null)
            {
                // Thrown before any socket is made, so callers receive an exception rather than
                // null for a missing adapter address.
                throw new Exception("No network interface is available.  At least one network card is required.");
            }
            Socket udpSocket = null;
            try
            {
                udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                EndPoint ep = new IPEndPoint(nicAddress, nLocalPort);
                // Port 0 lets the system choose a free local port; a bind or option failure closes
                // the socket and returns null.
                udpSocket.Bind(ep);
                if (bBroadcast)
                {
                    udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                    udpSocket.EnableBroadcast = true;
                }
            }
            catch (Exception )
            {
                udpSocket?.Close();
                udpSocket = null;
            }
            return udpSocket;
        }

        /// <summary>
        /// create a tcp communications socket
        /// </summary>
        private Socket CreateTcpSocket(IPAddress ipAddress, int nLocalPort)
        {
            if (ipAddress == null)
            {
                throw new ArgumentNullException(nameof(ipAddress));
            }
            Socket tcpSocket = null;
            try
            {
                tcpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Returns a socket connected to the given address and port, or null if the
                // connection fails.
                tcpSocket.Connect(ipAddress, nLocalPort);
            }
            catch (Exception )
            {
                tcpSocket?.Close();
                tcpSocket = null;
            }
            return tcpSocket;
        }

        /// <summary>
        /// release a socket
        /// </summary>
        private void ReleaseSocket(Socket socket)
        {
            if (socket != null)
            {
                // Shutdown comes before Close so that both directions are ended before the handle
                // is freed.
                socket.Shutdown(SocketShutdown.Both);
                socket.Close();
            }
        }

        private void WriteDiag(string str)
        {
            // Output goes only to an open diagnostics form; when none is open, the text is
            // dropped.
            if (Windows.Forms.Mediator.GetForm("FormDiagnostics") is Windows.Forms.FormDiagnostics frm)
            {
                frm.WriteDiag(str + Environment.NewLine);
            }
        }

        #endregion

        #region Data

        /// <summary>
        /// Shared by name across processes, and held by FindLocalDevices and FindFavoriteDevices
        /// around their socket work.
        /// </summary>
        private readonly Mutex _mtxAdapterSearch;
        private List<AdapterInfo> _lstAdapterInfoList;
        private Thread _finderThread;
        /// <summary>
        /// Set per adapter by the two search methods, read by DiscoverDevices, and closed in their
        /// finally blocks.
        /// </summary>
        private Socket _socket;

        /// <summary>
        /// Devices with this OEMID pass the final filter in FindThread, and new device settings are
        /// stamped with it.
        /// </summary>
        private readonly int _oemId;
        private readonly string _rp1210VendorId;
        private readonly string _bluetoothDeviceNamePrefix;
        private readonly IFavoritesManager _favoritesManager;
        #endregion
    }
}
