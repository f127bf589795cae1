using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Pelroria.Network
{
    /// <summary>
    /// A network interface that a search runs on: its IPv4 address and mask.
    /// </summary>
    public class AdapterInfo
    {
        public AdapterInfo(NetworkInterface adapter)
        {
            Description = adapter.Description;
            HardwareAddress = adapter.GetPhysicalAddress()?.ToString() ?? string.Empty;
            var ipv4 = adapter.GetIPProperties().UnicastAddresses
                .FirstOrDefault(address => address.Address.AddressFamily == AddressFamily.InterNetwork);
            IPAddress = ipv4?.Address;
            Subnet = ipv4?.IPv4Mask;
        }

        public string Description { get; }
        public string HardwareAddress { get; }
        public IPAddress IPAddress { get; }
        public IPAddress Subnet { get; }

        /// <summary>
        /// The index of the address in the host's DNS entry; -1 until DeviceFinder matches it.
        /// </summary>
        public int Index { get; set; } = -1;
    }
}
