using System;
using System.Collections;
using System.Net;
using System.Runtime.InteropServices;

namespace Pelroria
{
    /// <summary>
    /// Subnet converter utility functions.
    /// </summary>
    [ComVisible(false)]
    public class SubnetConverter
    {
        /// <summary>
        /// Get the host bits from the given subnet and ip address.
        /// </summary>
        /// <param name="ipAddress">
        /// A <see cref="System.Net.IPAddress"/> to make the 'and' calculation.
        /// </param>
        /// <param name="subnet">
        /// A <see cref="System.Net.IPAddress"/> subnet mask to make the 'and' calculation.
        /// </param>
        /// <returns>
        /// A <see cref="System.Byte"/>
        /// </returns>
        public static byte GetHostBits(IPAddress ipAddress, IPAddress subnet)
        {
            byte zeroBits = 0;
            var bits = new BitArray(subnet.GetAddressBytes());
            for (var i = 0; i < bits.Count; i++)
            {
                if (bits[i] == false)
                {
                    zeroBits++;
                }
            }

            if (zeroBits == 32)
            {
                zeroBits = 0;
            }
            return zeroBits;
        }

        /// <summary>
        /// Get the subnet address.
        /// </summary>
        public static IPAddress GetSubnetAddress(IPAddress ipAddress, int subnetBits)
        {
            long subnetMask;

            // Starts from all ones and, for each of subnetBits, clears the bit z = 8*((31-i)/8) +
            // (i&7), so whole bytes are cleared from the top byte down.
            if (subnetBits > 0 && subnetBits < 32)
            {
                subnetMask = 0xffffffff;
                for (var i = 0; i < subnetBits; i++)
                {
                    var x = (31 - i) / 8;
                    var y = i & 7;
                    var z = 8 * x + y;
                    subnetMask &= ~(1 << z);
                }
            }
            else
            {
                var segmentIp = ipAddress.GetAddressBytes();

                // Without a usable bit count the default is taken from the first octet: 192 and
                // above gives 0xffffff, 128 to 191 gives 0xffff, the rest 0xff.
                if ((segmentIp[0] & 0xC0) == 0xC0)
                {
                    subnetMask = 0xffffff;
                }
                else
                {
                    if ((segmentIp[0] & 0x80) == 0x80)
                    {
                        subnetMask = 0xffff;
                    }
                    else
                    {
                        subnetMask = 0xff;
                    }
                }
            }

            // IPAddress(long) reads the number as little-endian bytes, so 0xffffff becomes
            // 255.255.255.0.
            return new IPAddress(subnetMask);
        }
    }
}
