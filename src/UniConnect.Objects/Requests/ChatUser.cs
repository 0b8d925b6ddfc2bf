/*
 * Per-user receive and read dates for a message, kept as strings.
 */
namespace UniConnect.Chats.Requests
{
	public class ChatUser
	{
		public string ChatUserId { get; set; }

		public long UserId { get; set; }

		public string? RecievedDate { get; set; }

		public string? ReadDate { get; set; }
	}
}
