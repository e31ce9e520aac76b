using System;
using System.IO;

namespace WireSock.Core.Extensions
{
	public static class ApplicationEx
	{
		/// <summary>
		/// File name of the running program.
		/// </summary>
		public static string AppName => Path.GetFileName(Environment.ProcessPath);
	}
}
