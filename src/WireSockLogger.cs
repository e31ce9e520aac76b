using System;
using System.IO;
using static WireSock.Core.WgBoosterDll;

namespace WireSock.Core
{
	/// <summary>
	/// The engine's log sink: appends each line to a log file while enabled.
	/// </summary>
	public class WireSockLogger : IDisposable
	{
		private readonly StreamWriter _writer;

		public WireSockLogger(string logFile)
		{
			_writer = new StreamWriter(new FileStream(logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
			// Kept in a field so the delegate lives as long as the engine may call it.
			LogPrinter = Print;
		}

		public WgbLogPrinterPtr LogPrinter { get; }

		public bool Enabled { get; set; } = true;

		private void Print(string message)
		{
			lock (_writer)
			{
				if (Enabled)
				{
					_writer.WriteLine(message);
				}
			}
		}

		public void Dispose()
		{
			lock (_writer)
			{
				// Lines the engine sends after this are dropped.
				Enabled = false;
				_writer.Dispose();
			}
		}
	}
}
