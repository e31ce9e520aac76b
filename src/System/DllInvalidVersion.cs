/*
 * Exception type derived from TypeLoadException, offering the three usual message and
 * inner-exception constructors.
 */
using System;

namespace WireSock.Core.System;

[Serializable]
public class DllInvalidVersion : TypeLoadException
{
	public DllInvalidVersion()
	{
	}

	public DllInvalidVersion(string message) : base(message)
	{
	}

	public DllInvalidVersion(string message, Exception inner) : base(message, inner)
	{
	}
}
