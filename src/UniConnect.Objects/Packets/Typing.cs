/*
 * Typing-indicator packet sent to one user or to a chat group.
 */
using UniConnect.Chats.Providers;

namespace UniConnect.Chats.Packets
{
	public class Typing : BasePacket, IPacket
	{
		public long FromUserId { get; set; }

		public long ToUserId { get; set; }

		public string? UserName { get; set; }

		public bool IsTyping { get; set; }

		public bool IsPrivate { get; set; }

		public long ChatGroupId { get; set; }

		/// <summary>
		/// Hides BasePacket.SessionId, so code that reads through a BasePacket reference gets the
		/// base value.
		/// </summary>
		public string? SessionId { get; set; }

	}
}
