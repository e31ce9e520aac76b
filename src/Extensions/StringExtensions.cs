using System;

namespace WireSock.Core.Extensions
{
	public static class StringExtensions
	{
		/// <summary>
		/// True for "true" in any case, ignoring surrounding spaces.
		/// </summary>
		public static bool IsTrue(this string value)
		{
			return string.Equals(value?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
		}
	}
}
