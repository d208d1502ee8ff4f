/*
 * Decides whether a host name or a resolved host entry refers to this machine. Host names are
 * resolved through DNS. An entry counts as local when its only address is a loopback address, or
 * when it shares any address with the entry resolved for this machine's name.
 */
using System;
using System.Net;
using ixvarel.Logger;

namespace ixvarel
{
	public static class ConnectionParameters
	{
        public static bool IsLocalhost(string hostname)
        {
            return IsLocalAddress(hostname);
        }
        
        public static bool IsLocalAddress(string hostname)
		{
			if (String.IsNullOrEmpty(hostname))
			{
				return false;
			}

            if (0 == String.Compare(hostname, "localhost", true))
            {
                return true;
            }

            try
            {
                // A DNS failure, such as an unknown name, is logged at debug level and treated as
                // not local.
                return IsLocalAddress(Dns.GetHostEntry(hostname));
            }
            catch (Exception e)
            {
                Logger.Logger.Debug("ConnectionParameters::IsLocalAddress", e.Message);
                return false;
            }
        }

        public static bool IsLocalAddress(IPHostEntry entry)
        {
            if (entry == null || entry.AddressList == null)
            {
                return false;
            }

            // The loopback shortcut applies only when the loopback address is the single entry.
            if (entry.AddressList.Length == 1)
            {
                if (entry.AddressList[0].Equals(IPAddress.Loopback)
                    || entry.AddressList[0].Equals(IPAddress.IPv6Loopback))
                {
                    return true;
                }
            }


            // This lookup is outside any try here, so its exceptions reach direct callers of this
            // overload.
            IPHostEntry localEntry = Dns.GetHostEntry(System.Environment.MachineName);

            if (localEntry != null && localEntry.AddressList != null)
            {
                foreach (IPAddress address1 in entry.AddressList)
                {
                    foreach (IPAddress address2 in localEntry.AddressList)
                    {
                        if (address1.Equals(address2))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;            
        }
    }
}
