// Lists the profiles of a folder, connects one through the engine and prints its events and state.
// Usage: Connect <profiles folder> <profile name> <log file>
using System;
using WireSock.Core;
using static WireSock.Core.WgBoosterDll;

var manager = new WireSockProfileManager(args[0]);
Console.WriteLine("Profiles: " + string.Join(", ", manager.Load()));

WireSockProfile profile;
try
{
	profile = manager.LoadProfile(args[1]);
}
catch (Exception e)
{
	Console.Error.WriteLine(e.Message);
	return 1;
}

using var tunnel = new WireSockTunnel(args[1], new WireSockLogger(args[2]), WgbLogLevel.Info, false, false);
tunnel.TunnelEvent += (sender, type, status) => Console.WriteLine($"Event: {type} ({status})");

if (!tunnel.Connect(profile, new WireSockConnectionOptions()))
{
	Console.Error.WriteLine($"Connect refused, error {tunnel.LastError}");
	return 1;
}

var state = tunnel.GetState();
Console.WriteLine($"Connected: {tunnel.Connected}, sent {state.tx_bytes} B, received {state.rx_bytes} B, loss {state.estimated_loss}, rtt {state.estimated_rtt} ms");
tunnel.Disconnect();
return 0;
