/*
 * Holds per-user received and read dates for a message and is the item type of
 * ChatEntity.ChatUsers, but it maps to no table itself.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Unibase.Platform.Data;
namespace UniConnect.Chats.Entities
{
    [Audit(false)]
    internal class ChatUserEntity 
	{

		public string ChatUserId { get; set; }

		public long UserId { get; set; }

		public string RecievedDate { get; set; }

		public string ReadDate { get; set; }
		
	}
}
