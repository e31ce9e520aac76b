namespace WireSock.Core
{
	/// <summary>
	/// Receives the engine's tunnel events.
	/// </summary>
	public delegate void TunnelEventHandler(object sender, WgBoosterDll.WgbTunnelEventType type, uint status);
}
