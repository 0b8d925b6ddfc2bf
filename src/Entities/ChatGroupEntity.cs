/*
 * Row type for the unibasenotify_chatgroups table, describing one conversation, private or named
 * group, with its latest message and photo.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Unibase.Platform.Data;
namespace UniConnect.Chats.Entities
{
	[Audit(false)]
	internal class ChatGroupEntity : BaseEntity, IEntity<long>
	{
        /// <summary>
        /// Unlike the string-keyed entities, the key is a database-generated identity mapped to the
        /// ChatGroupId column, so its value comes from the insert.
        /// </summary>
        [Key]
        [Column("ChatGroupId")]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long __Id { get; set; }
		public string __TableName { get { return "unibasenotify_chatgroups"; } }
		public string __PkColumn { get { return "ChatGroupId"; } }
		public bool IsTransient()
		{
		  return false;
		}
		public string GroupName { get; set; }

		public bool IsPrivate { get; set; }

		public string LastMessage { get; set; }

		public long Recipient1 { get; set; }

		public long Recipient2 { get; set; }
		public string MessageLastUpdatedDate { get; set; }
		public string PhotoUrl { get; set; }
	}
}
