using System;
using System.Runtime.InteropServices;

namespace WireSock.Core
{
	/// <summary>
	/// Native exports and types of the tunnel engine (wgbooster.dll on Windows, libwgbooster.so elsewhere).
	/// </summary>
	public static class WgBoosterDll
	{
		private const string Engine = "wgbooster";

		public enum WgbLogLevel
		{
			Error,
			Warning,
			Info,
			Debug,
			/// <summary>
			/// Used by the app only, never passed to the engine.
			/// </summary>
			AppOnly
		}

		public enum WgbLogVerbosity
		{
			/// <summary>
			/// Each line carries its log level.
			/// </summary>
			level = 1
		}

		public enum WgTunnelMode
		{
			Transparent,
			VirtualAdapter
		}

		public enum WgbTunnelEventType
		{
			HandshakeSent,
			HandshakeResponseReceived,
			TunnelError,
			NetworkConfigChange,
			Connected,
			Disconnected,
			Socks5Connected,
			Socks5Disconnected,
			Socks5Error
		}

		public enum WgbNetworkLockMode
		{
			WgbNetworkLockDisabled,
			WgbNetworkLockEnabled
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct WgbTunnelEvent
		{
			public WgbTunnelEventType type;
			public UInt32 status;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct WgbStats
		{
			public UInt64 tx_bytes;
			public UInt64 rx_bytes;
			public float estimated_loss;
			public int estimated_rtt;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct WgbAmnesia
		{
			public string Jc, Jmin, Jmax, Jd, Id, Ip, Ib, S1, S2, S3, S4, H1, H2, H3, H4;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct WgbInterfaceEx
		{
			public string private_key, address, dns, mtu, listen_port, script_timeout, pre_up, post_up, pre_down, post_down;
			public WgbAmnesia amnesia;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct WgbPeer
		{
			public string public_key, preshared_key, allowed_ips, endpoint;
			public UInt32 persistent_keep_alive;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct WgbSocks5
		{
			public string proxy, username, password, all_traffic;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct WgbExtraEx
		{
			public int size;
			public string allowed_apps, ignored_ips, disallowed_apps;
			public WgbSocks5 socks5;
		}

		public delegate void WgbEventLoggerPtr(WgbTunnelEvent tunnelEvent);

		public delegate void WgbLogPrinterPtr(string message);

		[DllImport(Engine)]
		internal static extern IntPtr wgb_get_handle_ex(WgbLogPrinterPtr logPrinter, WgbLogLevel level, WgbEventLoggerPtr eventLogger, bool useSentry, bool useAnalytics, WgTunnelMode mode);

		[DllImport(Engine)]
		internal static extern void wgb_release_handle(IntPtr handle);

		[DllImport(Engine)]
		internal static extern void wgb_set_log_level(IntPtr handle, WgbLogLevel level);

		[DllImport(Engine)]
		internal static extern void wgb_set_log_verbosity(WgbLogVerbosity verbosity);

		[DllImport(Engine)]
		internal static extern bool wgb_set_global_option(string name, string value);

		[DllImport(Engine, SetLastError = true)]
		internal static extern bool wgb_create_tunnel_ex(IntPtr handle, string name, ref WgbInterfaceEx iface, ref WgbPeer peer, ref WgbExtraEx extra);

		[DllImport(Engine, SetLastError = true)]
		internal static extern bool wgb_start_tunnel(IntPtr handle);

		[DllImport(Engine)]
		internal static extern bool wgb_stop_tunnel(IntPtr handle);

		[DllImport(Engine)]
		internal static extern bool wgb_drop_tunnel(IntPtr handle, bool keepNetworkLock);

		[DllImport(Engine)]
		internal static extern bool wgb_tunnel_active(IntPtr handle);

		[DllImport(Engine)]
		internal static extern WgbStats wgb_tunnel_state(IntPtr handle);

		[DllImport(Engine)]
		internal static extern bool wgb_tunnel_drop_tcp_sockets(IntPtr handle);

		[DllImport(Engine)]
		internal static extern WgbNetworkLockMode wgb_get_network_lock_mode(IntPtr handle);

		[DllImport(Engine, SetLastError = true)]
		internal static extern bool wgb_set_network_lock_mode(IntPtr handle, WgbNetworkLockMode mode);

		[DllImport(Engine)]
		internal static extern void wgb_reset_network_lock();
	}
}
