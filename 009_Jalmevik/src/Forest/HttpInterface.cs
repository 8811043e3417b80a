namespace Jalmevik.Forest
{
	/// <summary>
	/// Marks a class that talks to an outside service over HTTP (SMSInterface).
	/// </summary>
	public interface HttpInterface
	{
	}
}
