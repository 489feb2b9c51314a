/*
 * Reads MAC addresses from the machine's network interfaces as hex strings from
 * PhysicalAddress.ToString(). It returns either the address of the first interface whose status is
 * Up or the addresses of every interface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace camera.utils
{
    class Network
    {
        /// <summary>
        ///     获取Mac(通过NetworkInterface)
        /// </summary>
        public static string GetMacByNetworkInterface()
        {
            // Uses the first interface whose status is Up, in the order GetAllNetworkInterfaces
            // returns them, and ignores the rest.
            NetworkInterface networkInterface = NetworkInterface.GetAllNetworkInterfaces().Where(p => p.OperationalStatus == OperationalStatus.Up).FirstOrDefault();
            return networkInterface.GetPhysicalAddress().ToString();
        }

        /// <summary>
        /// 获取所有网络接口的MAC地址
        /// </summary>
        public static List<String> GetAllMacByNetworkInterface() {

            List<String> macs = new List<string>();

            foreach (NetworkInterface netCard in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Every interface is added whatever its status, so adapters that are down or have
                // no hardware address add entries as well.
                macs.Add(netCard.GetPhysicalAddress().ToString());
            }

            return macs;
        }
    }
}
