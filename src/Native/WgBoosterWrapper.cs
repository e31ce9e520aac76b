using System;
using static WireSock.Core.WgBoosterDll;

namespace WireSock.Core.Native
{
	/// <summary>
	/// Thin wrapper over the engine exports: each method is one native call.
	/// </summary>
	public class WgBoosterWrapper
	{
		/// <summary>
		/// The mode GetHandleEx opens the engine in.
		/// </summary>
		public WgTunnelMode TunnelMode { get; set; }

		public IntPtr GetHandleEx(WgbLogPrinterPtr logPrinter, WgbLogLevel level, WgbEventLoggerPtr eventLogger, bool useSentry, bool useAnalytics)
		{
			return wgb_get_handle_ex(logPrinter, level, eventLogger, useSentry, useAnalytics, TunnelMode);
		}

		public void ReleaseHandle(IntPtr handle)
		{
			wgb_release_handle(handle);
		}

		public void SetLogLevel(IntPtr handle, WgbLogLevel level)
		{
			wgb_set_log_level(handle, level);
		}

		public void SetLogVerbosity(WgbLogVerbosity verbosity)
		{
			wgb_set_log_verbosity(verbosity);
		}

		public bool SetGlobalOption(string name, string value)
		{
			return wgb_set_global_option(name, value);
		}

		public bool CreateTunnelEx(IntPtr handle, string name, ref WgbInterfaceEx iface, ref WgbPeer peer, ref WgbExtraEx extra)
		{
			return wgb_create_tunnel_ex(handle, name, ref iface, ref peer, ref extra);
		}

		public bool StartTunnel(IntPtr handle)
		{
			return wgb_start_tunnel(handle);
		}

		public bool StopTunnel(IntPtr handle)
		{
			return wgb_stop_tunnel(handle);
		}

		public bool DropTunnel(IntPtr handle, bool keepNetworkLock)
		{
			return wgb_drop_tunnel(handle, keepNetworkLock);
		}

		public bool TunnelActive(IntPtr handle)
		{
			return wgb_tunnel_active(handle);
		}

		public WgbStats TunnelState(IntPtr handle)
		{
			return wgb_tunnel_state(handle);
		}

		public bool TunnelDropTcpSockets(IntPtr handle)
		{
			return wgb_tunnel_drop_tcp_sockets(handle);
		}

		public WgbNetworkLockMode GetNetworkLockMode(IntPtr handle)
		{
			return wgb_get_network_lock_mode(handle);
		}

		public bool SetNetworkLockMode(IntPtr handle, WgbNetworkLockMode mode)
		{
			return wgb_set_network_lock_mode(handle, mode);
		}

		public static void ResetNetworkLock()
		{
			wgb_reset_network_lock();
		}
	}
}
