using System;

namespace WireSock.Core
{
	public class WireSockStatistics
	{
		/// <summary>
		/// Totals since the tunnel started.
		/// </summary>
		public UInt64 tx_bytes;          /* bytes transmitted */
		public UInt64 rx_bytes;          /* bytes received */
		public UInt64 tx_bytes_sec;      /* bytes transmitted per second */
		public UInt64 rx_bytes_sec;      /* bytes received per second */
		/// <summary>
		/// Packet loss as a fraction from 0.0 to 1.0.
		/// </summary>
		public float estimated_loss;     /* packet loss, [0.0 ; 1.0] */
		/// <summary>
		/// Round-trip time in milliseconds, or -1 when not available.
		/// </summary>
		public int estimated_rtt;        /* rtt in ms, -1 if not available */
		public TimeSpan connection_time;
	}
}
