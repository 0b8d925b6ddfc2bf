/*
 * Row type for the unibasenotify_chatrecipients table, linking one RecipientId to one ChatGroupId
 * with that member's own settings: admin, mute, block, status, last seen and draft text.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Unibase.Platform.Data;
namespace UniConnect.Chats.Entities
{
    [Audit(false)]
    internal class ChatRecipientEntity  :  BaseEntity, IEntity<long>
	{
        /// <summary>
        /// The key is an identity mapped to ChatRecipientId and generated by the database on
        /// insert.
        /// </summary>
        [Key]
        [Column("ChatRecipientId")]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long __Id { get; set; }
		public string __TableName { get { return "unibasenotify_chatrecipients"; } }
		public string __PkColumn { get { return "ChatRecipientId"; } }
		public bool IsTransient()
		{
		  return false;
		}
		public long ChatGroupId { get; set; }

		public long RecipientId { get; set; }

		public string LastSeen { get; set; }

		public bool IsAdmin { get; set; }

		public bool IsMute { get; set; }

		public int UserStatusId { get; set; }

        public string LastMessage { get; set; }
        public string DraftMessage { get; set; }

		public bool IsBlock { get; set; }
    }
}
