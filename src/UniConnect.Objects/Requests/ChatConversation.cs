
/*
 * Conversation record that ties a chat group to its last message and status.
 */
namespace UniConnect.Chats.Requests
{
	public class ChatConversation
	{
		public long ChatConversationId { get; set; }

		public long ChatGroupId { get; set; }

		public string LastMessage { get; set; }

		public int StatusId { get; set; }
	}
}
