/*
 * Chat group model: a private or named group with last-message info, two recipient ids in
 * Recipient1 and Recipient2, and a Users list of ChatRecipient entries.
 */
using System.Collections.Generic;

namespace UniConnect.Chats.Requests
{
	public class ChatGroup
	{
		public long ChatGroupId { get; set; }

		public string GroupName { get; set; }

		public bool IsPrivate { get; set; }

		public int StatusId { get; set; }

		public string? LastMessage { get; set; }

		public long Recipient1 { get; set; }

		public long Recipient2 { get; set; }

		public string? MessageLastUpdatedDate { get; set; }

		public string PhotoUrl { get; set; }

		public virtual List<ChatRecipient> Users { get; set; }
	}
}
