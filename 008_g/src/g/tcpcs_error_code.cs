namespace g
{
	/// <summary>
	/// Error codes of the ustp protocol; the number is the code sent on the wire.
	/// </summary>
	public enum tcpcs_error_code
	{
		[Title("一般错误。")]
		general = 1,
		[Title("无效的协议版本。")]
		invalid_version = 2,
		[Title("不支持的操作。")]
		not_support = 3,
	}
}
