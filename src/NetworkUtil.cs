using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Continuum
{
    internal static class NetworkUtil
    {
        /// <summary>
        /// The IPv4 address of an interface that is up and not loopback, a private-range address
        /// (10/8, 172.16/12, 192.168/16) before any other; null when there is none.
        /// </summary>
        public static string BestLanIp()
        {
            string other = null;
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation info in ni.GetIPProperties().UnicastAddresses)
                    {
                        IPAddress ip = info.Address;
                        if (ip.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ip)) continue;
                        byte[] b = ip.GetAddressBytes();
                        if (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168)) return ip.ToString();
                        if (other == null) other = ip.ToString();
                    }
                }
            }
            catch { }
            return other;
        }
    }
}
