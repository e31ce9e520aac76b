namespace WireSock.Core
{
	/// <summary>
	/// Raised when the profile list has been loaded again.
	/// </summary>
	public delegate void ProfileListChangedEvent();
}
