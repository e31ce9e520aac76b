/*
 * Wraps one native tunnel handle obtained through WgBoosterWrapper. The constructor gets the
 * handle and registers a static event callback. Connect merges a WireSockProfile with
 * WireSockConnectionOptions into parameter structs, then creates and starts the tunnel; Disconnect
 * stops and drops it, and Dispose releases the handle. Native events go through the static _this,
 * the latest successfully constructed instance, to TunnelEvent. In adapter mode, WMI renames the
 * adapter's connection to the tunnel name on connect and back to the default name on failure or
 * disconnect.
 */
using WireSock.Core.Extensions;
using WireSock.Core.Native;
using Sentry;
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using static WireSock.Core.WgBoosterDll;
using WgbConnectParams = WireSock.Core.WgBoosterDll.WgbInterfaceEx;
using WgbPeerParams = WireSock.Core.WgBoosterDll.WgbPeer;
using WgbSocks5Params = WireSock.Core.WgBoosterDll.WgbSocks5;
using WgbExtraParams = WireSock.Core.WgBoosterDll.WgbExtraEx;

namespace WireSock.Core
{
	/// <summary>
	/// WireSock Core Tunnel 
	/// 
	/// wraps the native tunnel functionality in a convenient class wrapper.
	/// </summary>
	public class WireSockTunnel : WgBoosterWrapper, IDisposable
	{


		/// <summary>
		/// Set as the constructor's last step, so a failed construction leaves the previous
		/// instance receiving events.
		/// </summary>
		private static WireSockTunnel _this;
		/// <summary>
		/// Zero means no handle; most members check it before any native call.
		/// </summary>
		private volatile IntPtr _hTunnel;

		private WgBoosterDll.WgbLogLevel _logLevel;

		private WireSockLogger _logger;

		/// <summary>
		/// 0 if no OS error happened, otherwise, the error
		/// set when an action with the tunnel fails.
		/// An OS level error will appear through this property.
		/// </summary>
		public int LastError {  get; set; }

		//setup a delegates to hold our event logger functions
		private static void WgboosterEventLog(WgbTunnelEvent tunnelEvent)
		{
			// Only the listed event types are forwarded; others are dropped. Handler exceptions
			// are sent to Sentry instead of escaping into the native caller.
			try
			{
				switch (tunnelEvent.type)
				{
					case WgbTunnelEventType.HandshakeSent:
					case WgbTunnelEventType.HandshakeResponseReceived:
					case WgbTunnelEventType.TunnelError:
					case WgbTunnelEventType.NetworkConfigChange:
					case WgbTunnelEventType.Connected:
					case WgbTunnelEventType.Disconnected:
					case WgbTunnelEventType.Socks5Connected:
					case WgbTunnelEventType.Socks5Disconnected:
					case WgbTunnelEventType.Socks5Error:
						_this?.NotifyTunnelEvent(tunnelEvent.type, tunnelEvent.status);

						break;
				}
			}
			catch (Exception e)
			{
				SentrySdk.CaptureException(e);
			}
		}

		public bool IsAdapterMode => TunnelMode == WgTunnelMode.VirtualAdapter;

		private const string AdapterName = "WireSock Virtual Adapter";

		private readonly Lock _disposeLock = new();

		/// <summary>
		/// Pins the callback delegate so native code can keep calling it; freed on constructor
		/// failure or in Dispose.
		/// </summary>
		private GCHandle _eventLoggerHandle;

		private bool _useAnalytics;
		
		private bool _disposed;

		/// <summary>
		/// AppOnly disables the managed logger and passes Error to native code. When the handle is
		/// zero, the GCHandle is freed and TypeLoadException is thrown.
		/// </summary>
		public WireSockTunnel(string tunnelName, WireSockLogger logger, WgbLogLevel logLevel, bool adapterMode, bool useAnalytics)
		{
			TunnelName = tunnelName;
			_logger = logger;
			_useAnalytics = useAnalytics;
			if (adapterMode)
			{
				TunnelMode = WgTunnelMode.VirtualAdapter;
			}

			// create our logging callback
			var logPrinter = logger?.LogPrinter;
			WgbEventLoggerPtr eventLogger = WgboosterEventLog;
			_eventLoggerHandle = GCHandle.Alloc(eventLogger);

			//get a handle
			_logLevel = logLevel;
			//Set logger
			if (_logger != null)
			{
				_logger.Enabled = logLevel != WgbLogLevel.AppOnly;
			}

			_hTunnel = GetHandleEx(logPrinter, logLevel == WgbLogLevel.AppOnly ? WgbLogLevel.Error : logLevel, eventLogger, useSentry: false, useAnalytics: _useAnalytics);

			//check to see if the resultant handle is invalid, if so throw exception.
			if (_hTunnel == IntPtr.Zero)
			{
				_eventLoggerHandle.Free();
				throw new TypeLoadException();
			}

			SetLogVerbosity(WgbLogVerbosity.level);
			_this = this;
		}


		public WgBoosterDll.WgbLogLevel LogLevel
		{
			get => _logLevel;

			// Same value is a no-op; AppOnly again maps to Error natively, and the native call is
			// skipped without a handle.
			set
			{
				if (_logLevel == value)
				{
					return;
				}

				_logLevel = value;

				//Set logger
				if (_logger != null)
				{
					_logger.Enabled = value != WgbLogLevel.AppOnly;
				}

				if (_hTunnel != IntPtr.Zero)
				{
					SetLogLevel(_hTunnel, value == WgbLogLevel.AppOnly ? WgbLogLevel.Error : value);
				}
			}
		}

		public bool UseAnalytics
		{
			get => _useAnalytics;
			// Sends the "sentry" global option on every set, even when the value is unchanged.
			set
			{
				_useAnalytics = value;
				SetGlobalOption("sentry", _useAnalytics ? "on" : "off");
			}
		}

		private string TunnelName { get; }

		public bool Connected => _hTunnel != IntPtr.Zero && TunnelActive(_hTunnel);

		public event TunnelEventHandler TunnelEvent;

		public bool NetworLockEnabled
		{
			get => _hTunnel != IntPtr.Zero && GetNetworkLockMode(_hTunnel) == WgBoosterDll.WgbNetworkLockMode.WgbNetworkLockEnabled;
			// Without a handle the getter reports false and the setter does nothing.
			set
			{
				if (_hTunnel != IntPtr.Zero)
				{
					SetNetworkLockMode(_hTunnel, value ? WgBoosterDll.WgbNetworkLockMode.WgbNetworkLockEnabled : WgBoosterDll.WgbNetworkLockMode.WgbNetworkLockDisabled);
				}
			}
		}

		/// <summary>
		/// Enabling opens a temporary handle and releases it in finally; if no handle is obtained,
		/// nothing happens. Disabling calls ResetNetworkLock without any handle.
		/// </summary>
		public static void EnableNetworkLock(bool enable)
		{
			if (enable)
			{
				var wrapper = new WgBoosterWrapper();
				nint handle = wrapper.GetHandleEx(null, WgBoosterDll.WgbLogLevel.Error, null, false, false);
				if (handle != IntPtr.Zero)
				{
					try
					{
						wrapper.SetNetworkLockMode(handle, enable ? WgBoosterDll.WgbNetworkLockMode.WgbNetworkLockEnabled : WgBoosterDll.WgbNetworkLockMode.WgbNetworkLockDisabled);
					}
					finally
					{
						wrapper.ReleaseHandle(handle);
					}
				}
			}
			else
			{
				WgBoosterWrapper.ResetNetworkLock();

			}
		}

		/// <summary>
		/// A null profile yields null fields. Failures return false with LastError set, and any
		/// kill-switch lock survives them.
		/// </summary>
		public bool Connect(WireSockProfile wr, WireSockConnectionOptions connectionOptions)
		{
			LastError = 0;
			WgbConnectParams connectionParams = new WgbConnectParams
			{
				private_key = wr?.PrivateKey,
				address = wr?.Address,
				dns = wr?.Dns,
				mtu = wr?.Mtu,
				listen_port = wr?.ListenPort,
				script_timeout = wr?.ScriptExecTimeout,
				pre_up = wr?.PreUpScript,
				post_up = wr?.PostUpScript,
				pre_down = wr?.PreDownScript,
				post_down = wr?.PostDownScript,
				amnesia =
				{
					Jc = wr?.Jc,
					Jmin = wr?.Jmin,
					Jmax = wr?.Jmax,
					Jd = wr?.Jd,
					Id = wr?.Id,
					Ip = wr?.Ip,
					Ib = wr?.Ib
				},
			};

			// Override replaces all seven junk values. Otherwise Jc, Jmin, Jmax and Jd are filled
			// only when all four are empty in the profile, and Id, Ip and Ib only when those three
			// are empty.
			if (connectionOptions.EnableJunkPackets)
			{
				if (connectionOptions.OverrideJunkPackets)
				{
					connectionParams.amnesia.Jc = connectionOptions.Jc.ToString();
					connectionParams.amnesia.Jmin = connectionOptions.Jmin.ToString();
					connectionParams.amnesia.Jmax = connectionOptions.Jmax.ToString();
					connectionParams.amnesia.Jd = connectionOptions.Jd.ToString();
					connectionParams.amnesia.Id = connectionOptions.Id;
					connectionParams.amnesia.Ip = connectionOptions.Ip;
					connectionParams.amnesia.Ib = connectionOptions.Ib;
				}
				else
				{
					if (string.IsNullOrEmpty(wr?.Jc) &&
					    string.IsNullOrEmpty(wr?.Jmin) &&
					    string.IsNullOrEmpty(wr?.Jmax) &&
					    string.IsNullOrEmpty(wr?.Jd))
					{
						connectionParams.amnesia.Jc = connectionOptions.Jc.ToString();
						connectionParams.amnesia.Jmin = connectionOptions.Jmin.ToString();
						connectionParams.amnesia.Jmax = connectionOptions.Jmax.ToString();
						connectionParams.amnesia.Jd = connectionOptions.Jd.ToString();
					}

					if (string.IsNullOrEmpty(wr?.Id) &&
					    string.IsNullOrEmpty(wr?.Ip) &&
					    string.IsNullOrEmpty(wr?.Ib))
					{
						connectionParams.amnesia.Id = connectionOptions.Id;
						connectionParams.amnesia.Ip = connectionOptions.Ip;
						connectionParams.amnesia.Ib = connectionOptions.Ib;
					}
				}
			}

			// These come from the profile alone; options never change them.
			connectionParams.amnesia.S1 = wr?.S1;
			connectionParams.amnesia.S2 = wr?.S2;
			connectionParams.amnesia.S3 = wr?.S3;
			connectionParams.amnesia.S4 = wr?.S4;
			connectionParams.amnesia.H1 = wr?.H1;
			connectionParams.amnesia.H2 = wr?.H2;
			connectionParams.amnesia.H3 = wr?.H3;
			connectionParams.amnesia.H4 = wr?.H4;

			var endpoint = wr?.Endpoint;
			if (endpoint != null &&
			    connectionOptions.FallbackIpAddress != null &&
			    endpoint.Contains(':'))
			{
				endpoint = $"{connectionOptions.FallbackIpAddress}:{endpoint[(endpoint.LastIndexOf(':') + 1)..]}";
			}

			WgbPeerParams peerParams = new WgbPeerParams
			{
				public_key = wr?.PeerKey,
				preshared_key = wr?.PresharedKey,
				allowed_ips = wr?.AllowedIPs,
				endpoint = endpoint,
				persistent_keep_alive = int.TryParse(wr?.PersistentKeepAlive, out int pk) ? (uint)pk : 0,
			};

			var extraParams = new WgbExtraParams
			{
				size = Marshal.SizeOf(typeof(WgbExtraParams)),
				allowed_apps = wr?.AllowedApps,
				ignored_ips = wr?.DisallowedIPs,
				disallowed_apps = wr?.DisallowedApps,
			};

			if (connectionOptions.EnableSplitTunneling)
			{
				// Options replace all four filters when overriding, or when the profile has no app
				// or ignored-IP filters and IsDefaultAllowedIps returns false for its AllowedIPs.
				if (connectionOptions.OverrideSplitTunneling ||
				    (string.IsNullOrEmpty(wr?.AllowedApps) &&
				     string.IsNullOrEmpty(wr?.DisallowedIPs) &&
				     string.IsNullOrEmpty(wr?.DisallowedApps) &&
				     !WireSockConfigValidator.IsDefaultAllowedIps(wr?.AllowedIPs)))
				{
					peerParams.allowed_ips = connectionOptions.AllowedIPs;
					extraParams.allowed_apps = connectionOptions.AllowedApps;
					extraParams.ignored_ips = connectionOptions.DisallowedIPs;
					extraParams.disallowed_apps = connectionOptions.DisallowedApps;
				}
			}

			if (connectionOptions.BypassLanTraffic ||
			    wr != null && wr.BypassLanTraffic.IsTrue())
			{
				extraParams.ignored_ips += !string.IsNullOrEmpty(extraParams.ignored_ips)
					? $",{connectionOptions.BypassLanNetworks}"
					: $"{connectionOptions.BypassLanNetworks}";
			}

			// Whenever an app allow-list is set, these two names are added to it.
			if (!string.IsNullOrEmpty(extraParams.allowed_apps))
			{
				extraParams.allowed_apps += ",WireSockConnectService,"+ApplicationEx.AppName;
			}

			extraParams.socks5.proxy = wr?.Socks5Proxy;
			extraParams.socks5.username = wr?.Socks5ProxyUsername;
			extraParams.socks5.password = wr?.Socks5ProxyPassword;
			extraParams.socks5.all_traffic = wr?.Socks5ProxyAllTraffic;

			// Same host swap as the endpoint, keeping the text after the last colon.
			if (extraParams.socks5.proxy != null &&
			    connectionOptions.FallbackSocks5ProxyAddress != null &&
			    extraParams.socks5.proxy.Contains(':'))
			{
				extraParams.socks5.proxy = $"{connectionOptions.FallbackSocks5ProxyAddress}:" +
				                                 $"{extraParams.socks5.proxy[(extraParams.socks5.proxy.LastIndexOf(':') + 1)..]}";
			}

			try
			{
				// Steps run in order: rename the adapter, lock the network if the kill switch is
				// on, then create the tunnel. Each failure restores the adapter name, and creation
				// failures also drop the tunnel.
				if (IsAdapterMode)
				{
					SetAdapterFriendlyName(TunnelName);
				}

				if (connectionOptions.KillSwitchEnabled &&
				    !SetNetworkLockMode(_hTunnel, WgBoosterDll.WgbNetworkLockMode.WgbNetworkLockEnabled))
				{
					// Read right after the failing call, before later calls can replace the
					// thread's last error.
					LastError = Marshal.GetLastWin32Error();
					if (IsAdapterMode)
					{
						SetAdapterFriendlyName(AdapterName);
					}

					return false;
				}

				if (!CreateTunnelEx(_hTunnel, TunnelName, ref connectionParams, ref peerParams, ref extraParams))
				{
					LastError = Marshal.GetLastWin32Error();
					DropTunnel(_hTunnel, keepNetworkLock: connectionOptions.KillSwitchEnabled);
					if (IsAdapterMode)
					{
						SetAdapterFriendlyName(AdapterName);
					}

					return false;
				}
			}
			catch (Exception e)
			{
				LastError = e.HResult;
				DropTunnel(_hTunnel, keepNetworkLock: connectionOptions.KillSwitchEnabled);
				if (IsAdapterMode)
				{
					SetAdapterFriendlyName(AdapterName);
				}

				return false;
			}

			// StartTunnel sits outside the try, so its exceptions reach the caller. On a false
			// return the tunnel is stopped, then dropped.
			if (!StartTunnel(_hTunnel))
			{
				LastError = Marshal.GetLastWin32Error();
				StopTunnel(_hTunnel);
				DropTunnel(_hTunnel, keepNetworkLock: connectionOptions.KillSwitchEnabled);
				if (IsAdapterMode)
				{
					SetAdapterFriendlyName(AdapterName);
				}
				return false;
			}

			return true;
		}

		/// <summary>
		/// A throwing StopTunnel counts as success so the drop still runs. Drop exceptions are
		/// ignored and keep the earlier true. The adapter is renamed only after a successful stop,
		/// and the logger is always disabled.
		/// </summary>
		public bool Disconnect(bool bForce = false, bool preserveNetworkLock = false)
		{
			bool result = true;

			if (_hTunnel != IntPtr.Zero)
			{
				//attempt to stop the tunnel
				try
				{
					result = StopTunnel(_hTunnel);
				}
				catch (Exception)
				{
					result = true;
				}

				if (result)
				{
					//attempt to drop tunnel
					try
					{
						result = DropTunnel(_hTunnel, keepNetworkLock: preserveNetworkLock);
					}
					catch (Exception)
					{
					}

					if (IsAdapterMode)
					{
						SetAdapterFriendlyName(AdapterName);
					}
				}
			}

			if (_logger != null)
			{
				_logger.Enabled = false;
			}

			return result;
		}

		protected virtual void NotifyTunnelEvent(WgBoosterDll.WgbTunnelEventType type, UInt32 status)
		{
			TunnelEvent?.Invoke(this, type, status);
		}

		public WgBoosterDll.WgbStats GetState()
		{
			// Returns an all-default WgbStats when there is no handle.
			return _hTunnel == IntPtr.Zero ? new WgBoosterDll.WgbStats() : TunnelState(_hTunnel);
		}

		public bool DropTcpSockets()
		{
			return _hTunnel != IntPtr.Zero && TunnelDropTcpSockets(_hTunnel);
		}

		/// <summary>
		/// Escapes backslashes and single quotes for the WQL string literal, so a'b becomes a\'b.
		/// Only adapters with a non-empty NetConnectionID are renamed, and Put writes the change
		/// back.
		/// </summary>
		private static void ChangeNetConnectionIdByAdapterName(string adapterFriendlyName, string newName)
		{
			var escapedName = (adapterFriendlyName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
			var query = new SelectQuery("Win32_NetworkAdapter", "Name = '" + escapedName + "'");
			using var searcher = new ManagementObjectSearcher(query);
			foreach (ManagementObject networkAdapter in searcher.Get())
			{
				if (networkAdapter["NetConnectionID"] != null && !string.IsNullOrEmpty(networkAdapter["NetConnectionID"].ToString()))
				{
					networkAdapter["NetConnectionID"] = newName;
					networkAdapter.Put();
				}
			}
		}

		/// <summary>
		/// Always looks the adapter up by the constant AdapterName and sets its connection name to
		/// the argument. The work runs on a pool thread, errors are discarded, and separate calls
		/// carry no ordering guarantee.
		/// </summary>
		private static void SetAdapterFriendlyName(string adapterName)
		{
			Task.Run(() =>
			{
				try
				{
					ChangeNetConnectionIdByAdapterName(AdapterName, adapterName);
				}
				catch (Exception)
				{
				}
			});
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Returns at once when already disposed or called with false.
			if (_disposed || !disposing)
			{
				return;
			}

			// Under the lock it disposes the logger, disconnects and releases the handle, waits
			// 100 ms, then frees the callback pin.
			using (_disposeLock.EnterScope())
			{
				if (disposing)
				{
					_logger?.Dispose();
				}

				if (_hTunnel != IntPtr.Zero)
				{
					Disconnect();
					ReleaseHandle(_hTunnel);
					_hTunnel = IntPtr.Zero;
				}

				if (_eventLoggerHandle.IsAllocated)
				{
					Thread.Sleep(100);
					_eventLoggerHandle.Free();
				}

				// Cleared only if this is still the latest instance, so a newer one keeps its events.
				Interlocked.CompareExchange(ref _this, null, this);

				_disposed = true;
			}

		}
	}
}
