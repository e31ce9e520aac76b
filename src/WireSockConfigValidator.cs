using System;
using System.Linq;

namespace WireSock.Core
{
	public static class WireSockConfigValidator
	{
		/// <summary>
		/// True when the allowed IPs route all traffic (0.0.0.0/0 or ::/0).
		/// </summary>
		public static bool IsDefaultAllowedIps(string allowedIps)
		{
			return !string.IsNullOrEmpty(allowedIps) &&
			       allowedIps.Split(',', StringSplitOptions.TrimEntries).Any(ip => ip == "0.0.0.0/0" || ip == "::/0");
		}
	}
}
