/*
 * Packet that announces a user by id, UnibaseId and name, along with the active chat group.
 */
using UniConnect.Chats.Providers;

namespace UniConnect.Chats.Packets
{
	public class Connect : BasePacket, IPacket
	{
		public long UserId { get; set; }

		public string? UnibaseId { get; set; }

		public string? UserName { get; set; }

        public long ActiveChatGroupId { get; set; }
	}
}
