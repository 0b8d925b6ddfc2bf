/*
 * Row type for the unibasenotify_chatdetails table, keyed by ChatDetailId, where each row holds
 * one recipient's delivered and read dates for the message named by ChatId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using Unibase.Platform.Data;
namespace UniConnect.Chats.Entities
{
    [Audit(false)]
    internal class ChatDetailsEntity  :  BaseEntity, IEntity<string>
	{
		public string __Id { get; set; }
		public string __TableName { get { return "unibasenotify_chatdetails"; } }
		public string __PkColumn { get { return "ChatDetailId"; } }
		public bool IsTransient()
		{
		  return false;
		}
		public string ChatDetailId { get; set; }

		/// <summary>
		/// Both dates here are plain strings, so their format depends on whoever writes them.
		/// </summary>
		public string MessageDeliveredDate { get; set; }

		public string MessageReadDate { get; set; }

		public long RecipientId { get; set; }

		public string ChatId { get; set; }

	}
}
