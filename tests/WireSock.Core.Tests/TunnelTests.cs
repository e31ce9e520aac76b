using System;
using System.Collections.Generic;
using System.IO;
using WireSock.Core.Extensions;
using static WireSock.Core.WgBoosterDll;

namespace WireSock.Core.Tests
{
	/// <summary>
	/// One class, so the tests run one at a time: the tunnel's last instance and the network lock are process-wide.
	/// </summary>
	public class TunnelTests : IDisposable
	{
		private readonly string _logFile = Path.GetTempFileName();

		public void Dispose()
		{
			WireSockTunnel.EnableNetworkLock(false);
			File.Delete(_logFile);
		}

		private static WireSockProfile Profile(string extra = "")
		{
			return new WireSockProfileManager().LoadProfileFromString("Home", ProfileManagerTests.Body.Replace("[Peer]\n", extra + "[Peer]\n"));
		}

		private WireSockTunnel Open(WgbLogLevel level = WgbLogLevel.Info, bool adapterMode = false)
		{
			return new WireSockTunnel("Home", new WireSockLogger(_logFile), level, adapterMode, false);
		}

		private string Log()
		{
			using var reader = new StreamReader(new FileStream(_logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
			return reader.ReadToEnd();
		}

		private string ConnectLog(WireSockProfile profile, WireSockConnectionOptions options)
		{
			using var tunnel = Open();
			Assert.True(tunnel.Connect(profile, options));
			return Log();
		}

		[Fact]
		public void OpenGetsAHandleInTheModeAskedFor()
		{
			using (var tunnel = Open(WgbLogLevel.Error, adapterMode: true))
			{
				Assert.True(tunnel.IsAdapterMode);
				tunnel.LogLevel = WgbLogLevel.Info;
				tunnel.UseAnalytics = true;
				Assert.Contains("option sentry=on", Log());
			}

			Assert.DoesNotContain("open:", Log());
			Assert.Throws<TypeLoadException>(() => new WireSockTunnel("Home", null, (WgbLogLevel)9, false, true));
		}

		[Fact]
		public void ConnectStartsTheTunnelAndDisconnectDropsIt()
		{
			using var tunnel = Open(adapterMode: true);

			Assert.True(tunnel.Connect(Profile(), new WireSockConnectionOptions()));
			Assert.True(tunnel.Connected);
			Assert.Contains("create Home: mode=adapter endpoint=vpn.example.com:51820 allowed_ips=0.0.0.0/0 ignored_ips= ", Log());

			Assert.True(tunnel.Disconnect());
			Assert.False(tunnel.Connected);
		}

		[Fact]
		public void ARefusedConnectReturnsFalseWithLastErrorAndKeepsTheKillSwitchLock()
		{
			using var tunnel = Open();
			var profile = Profile();
			profile.Endpoint = null;

			Assert.False(tunnel.Connect(profile, new WireSockConnectionOptions { KillSwitchEnabled = true }));
			Assert.NotEqual(0, tunnel.LastError);
			Assert.False(tunnel.Connected);
			Assert.True(tunnel.NetworLockEnabled);
			Assert.Contains("[error] refused: no endpoint", Log());
		}

		[Fact]
		public void JunkPacketsComeFromTheOptionsOnlyWhenOverriddenOrTheProfileHasNone()
		{
			var options = new WireSockConnectionOptions { EnableJunkPackets = true, Jc = 4, Jmin = 40, Jmax = 70, Jd = 5, Id = "i", Ip = "p", Ib = "b" };

			Assert.Contains("jc=4 jmin=40 jmax=70 jd=5 id=i ip=p ib=b ", ConnectLog(Profile(), options));
			File.WriteAllText(_logFile, "");
			Assert.Contains("jc=3 jmin= jmax= jd= id=x ip= ib= ", ConnectLog(Profile("Jc = 3\nId = x\n"), options));
			File.WriteAllText(_logFile, "");
			options.OverrideJunkPackets = true;
			Assert.Contains("jc=4 jmin=40 jmax=70 jd=5 id=i ip=p ib=b ", ConnectLog(Profile("Jc = 3\nId = x\n"), options));
		}

		[Fact]
		public void SplitTunnelingReplacesProfileRulesUnlessTheProfileRoutesAllTraffic()
		{
			var options = new WireSockConnectionOptions { EnableSplitTunneling = true, AllowedIPs = "10.1.0.0/16", AllowedApps = "firefox" };

			Assert.Contains("allowed_ips=0.0.0.0/0 ignored_ips= allowed_apps= ", ConnectLog(Profile(), options));
			File.WriteAllText(_logFile, "");
			var profile = Profile();
			profile.AllowedIPs = "10.0.0.0/8";
			Assert.Contains($"allowed_ips=10.1.0.0/16 ignored_ips= allowed_apps=firefox,WireSockConnectService,{ApplicationEx.AppName} ", ConnectLog(profile, options));
		}

		[Fact]
		public void LanBypassFallbackEndpointAndSocks5AddressAreApplied()
		{
			var options = new WireSockConnectionOptions { BypassLanNetworks = "192.168.0.0/16", FallbackIpAddress = "127.0.0.1", FallbackSocks5ProxyAddress = "127.0.0.2" };
			var profile = Profile("BypassLanTraffic = TRUE\n");
			profile.DisallowedIPs = "1.2.3.4/32";
			profile.Socks5Proxy = "proxy.example.com:1080";

			var log = ConnectLog(profile, options);
			Assert.Contains("endpoint=127.0.0.1:51820 allowed_ips=0.0.0.0/0 ignored_ips=1.2.3.4/32,192.168.0.0/16 ", log);
			Assert.Contains("socks5=127.0.0.2:1080", log);
		}

		[Fact]
		public void EngineEventsOfTheListedTypesReachTunnelEvent()
		{
			using var tunnel = Open();
			var events = new List<WgbTunnelEventType>();
			tunnel.TunnelEvent += (sender, type, status) => events.Add(type);

			tunnel.Connect(Profile(), new WireSockConnectionOptions());
			tunnel.Disconnect();

			// The engine's own TunnelCreated event is not one of them.
			Assert.Equal(new[] { WgbTunnelEventType.Connected, WgbTunnelEventType.Disconnected }, events);

			// Disposing an earlier tunnel leaves the events with the newest one.
			using var newer = Open();
			newer.TunnelEvent += (sender, type, status) => events.Add(type);
			tunnel.Dispose();
			newer.Connect(Profile(), new WireSockConnectionOptions());
			Assert.Equal(WgbTunnelEventType.Connected, events[^1]);
		}

		[Fact]
		public void StateAndDropTcpSocketsAnswerForAConnectedTunnelOnly()
		{
			var tunnel = Open();
			Assert.False(tunnel.DropTcpSockets());
			tunnel.Connect(Profile(), new WireSockConnectionOptions());

			var state = tunnel.GetState();
			Assert.Equal((0UL, 0UL, -1), (state.tx_bytes, state.rx_bytes, state.estimated_rtt));
			Assert.True(tunnel.DropTcpSockets());

			tunnel.Dispose();
			Assert.False(tunnel.DropTcpSockets());
			Assert.Equal(0, tunnel.GetState().estimated_rtt);
		}

		[Fact]
		public void NetworkLockIsSetReadAndKeptOnDisconnectWhenAsked()
		{
			using var tunnel = Open();
			tunnel.NetworLockEnabled = true;
			Assert.True(tunnel.NetworLockEnabled);
			WireSockTunnel.EnableNetworkLock(false);
			Assert.False(tunnel.NetworLockEnabled);
			WireSockTunnel.EnableNetworkLock(true);
			Assert.True(tunnel.NetworLockEnabled);

			var killSwitch = new WireSockConnectionOptions { KillSwitchEnabled = true };
			tunnel.Connect(Profile(), killSwitch);
			tunnel.Disconnect(preserveNetworkLock: true);
			Assert.True(tunnel.NetworLockEnabled);
			tunnel.Connect(Profile(), killSwitch);
			tunnel.Disconnect();
			Assert.False(tunnel.NetworLockEnabled);
		}

		[Fact]
		public void TheEngineLogIsFilteredByLevelAndStopsOnDisconnect()
		{
			const string refusal = "[error] refused: no tunnel to drop sockets of\n";
			using (var tunnel = Open(WgbLogLevel.Error))
			{
				tunnel.DropTcpSockets();
				tunnel.Connect(Profile(), new WireSockConnectionOptions());
				Assert.Equal(refusal, Log());
				tunnel.Disconnect();
				tunnel.DropTcpSockets();
			}

			using (var tunnel = Open(WgbLogLevel.AppOnly))
			{
				tunnel.Connect(new WireSockProfile(), new WireSockConnectionOptions());
			}

			Assert.Equal(refusal, Log());
		}
	}
}
