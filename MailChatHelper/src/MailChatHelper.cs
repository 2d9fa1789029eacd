/// <summary>
/// Declared outside the MailChatHelper namespace, so code inside it refers to this type without a
/// namespace prefix.
/// </summary>
public enum MCDBInfoKey
{
	key_Version,
}
namespace MailChatHelper
{
	/// <summary>
	/// Explicit numbers fix each message code's meaning for every client on the network.
	/// </summary>
	public enum MCLANUdpMessageType
	{
		//
		// 摘要:
		//     无
		None = 0,
		//
		// 摘要:
		//     文件下载意向（下载文件）
		WantDownloadFile = 11001,
		//
		// 摘要:
		//     可传输文件（下载文件）
		CanDownloadFile = 11002,
	}

	public enum MCLANTcpConnectType
	{
		//
		// 摘要:
		//     无
		None = 0,
		//
		// 摘要:
		//     下载文件
		DownloadFile = 2101,
	}
}
