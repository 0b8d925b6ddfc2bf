/*
 * Packet data holding sender and recipient user ids, optional names, and a chat group id.
 */
using UniConnect.Chats.Providers;

namespace UniConnect.Chats.Packets
{
	public class Conference : BasePacket, IPacket
	{
		public long FromUserId { get; set; }

		public string? FromUserName { get; set; }

		public long ToUserId { get; set; }

		public string? ToUserName { get; set; }

		public long ChatGroupId { get; set; }
	}
}
