/*
 * A connected user's state: connection id, session, whether a chat is open and with which user or
 * group, plus the user's chat groups.
 */
using System.Collections.Generic;

namespace UniConnect.Chats.Requests
{
	public class User
	{
		public string? ConnectionId { get; set; }

		public long UserId { get; set; }

		public string? UserName { get; set; }

		public string? VersionGuid { get; set; }

		public string? SessionId { get; set; }

		public bool IsChatOpen { get; set; }

		public long ToUserId { get; set; }

		public long ChatGroupId { get; set; }

		public virtual List<ChatGroup> Groups { get; set; }
	}
}
