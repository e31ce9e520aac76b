namespace WireSock.Core
{
	/// <summary>
	/// The settings Connect applies over a profile.
	/// </summary>
	public class WireSockConnectionOptions
	{
		public bool EnableJunkPackets { get; set; }
		public bool OverrideJunkPackets { get; set; }
		public int Jc { get; set; }
		public int Jmin { get; set; }
		public int Jmax { get; set; }
		public int Jd { get; set; }
		public string Id { get; set; }
		public string Ip { get; set; }
		public string Ib { get; set; }

		public bool EnableSplitTunneling { get; set; }
		public bool OverrideSplitTunneling { get; set; }
		public string AllowedIPs { get; set; }
		public string AllowedApps { get; set; }
		public string DisallowedIPs { get; set; }
		public string DisallowedApps { get; set; }

		public bool BypassLanTraffic { get; set; }
		/// <summary>
		/// The private and link-local ranges.
		/// </summary>
		public string BypassLanNetworks { get; set; } = "10.0.0.0/8,172.16.0.0/12,192.168.0.0/16,169.254.0.0/16,fc00::/7,fe80::/10";

		public string FallbackIpAddress { get; set; }
		public string FallbackSocks5ProxyAddress { get; set; }

		public bool KillSwitchEnabled { get; set; }
	}
}
