/*
 * One user's membership in a chat group, with admin, mute, block, draft and last-seen state.
 */
using UniConnect.Chats.Enums;

namespace UniConnect.Chats.Requests
{
	public class ChatRecipient
	{
		public long ChatRecipientId { get; set; }

		public long ChatGroupId { get; set; }

		public long RecipientId { get; set; }

		public string? LastSeen { get; set; }

		public int StatusId { get; set; }

		public bool IsAdmin { get; set; }

		public int UserStatusId { get; set; }

		public string? Lastmessage { get; set; }

		public bool IsMute { get; set; }

		public string? DraftMessage { get; set; }

		public bool IsBlock { get; set; }

		/// <summary>
		/// A public field rather than a property, starting as an empty string.
		/// </summary>
		public string? UserSession = "";
	}
}
