/*
 * Turns a server string into one IP address. A literal address is parsed directly. Otherwise the
 * string is resolved through DNS and the first returned address is used. A failed lookup logs a
 * warning and returns false, leaving ipAddress null.
 */
using System.Linq;
using System.Net;

namespace CommunicationsClients
{
    static class NetUtility
    {
        internal static bool TryParse(string address, out IPAddress ipAddress)
        {
            ipAddress = null;

            // ordinary ip-address (eg, not hostname)
            if (IPAddress.TryParse(address, out ipAddress))
                return true;

            // attempt to resolve host name
            try
            {
                var addresses = Dns.GetHostAddresses(address);
                if (addresses != null && address.Any())
                {
                    ipAddress = addresses.First();
                    Logger.Info(address + " resolved to " + ipAddress.ToString());
                    return true;
                }
            }
            catch { }

            Logger.Warning("No addresses found @ " + address);
            return false;
        }
    }
}
