/*
 * Row type for the unibasenotify_chats table, keyed by ChatId, holding one message with its
 * sender, target user or group, attachment fields, edit and delete flags, and per-user tracking
 * columns. It also carries a list of ChatUserEntity items, which have no table mapping of their
 * own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Unibase.Platform.Data;
namespace UniConnect.Chats.Entities
{
	[Audit(false)]
	internal class ChatEntity : BaseEntity, IEntity<string>
	{
		public string __Id { get; set; }
		public string __TableName { get { return "unibasenotify_chats"; } }
		public string __PkColumn { get { return "ChatId"; } }
		public bool IsTransient()
		{
			return false;
		}
		public string ChatId { get; set; }

		public string Message { get; set; }

		public int MessageStatusId { get; set; }

		public string MessageDeliveredDate { get; set; }

		public string MessageReadDate { get; set; }

		/// <summary>
		/// MessageSentDate is the only DateTime here, while the delivered, read and last-seen
		/// values are strings.
		/// </summary>
		public DateTime MessageSentDate { get; set; }

		public string Users { get; set; }

		public string RecievedUsers { get; set; }

		public string ReadUsers { get; set; }

		public long ChatGroupId { get; set; }

		public long FromUserId { get; set; }

        public string FromUserName { get; set; }

        public long ToUserId { get; set; }

		public string FilePath { get; set; }

		public string FileName { get; set; }

		public string FileType { get; set; }

		public string ClearChatFor { get; set; }

		public bool IsDelete { get; set; }

		public bool IsEdit { get; set; }

		public string DeliveredBy { get; set; }
		public string ReadBy { get; set; }

		public string CommentChatId { get; set; }

		public int GroupMessageType { get; set; }

		public int MessageType { get; set; }

		public List<ChatUserEntity> ChatUsers { get; set; }

        public string LastSeen { get; set; }

		public string QuotedMessage	{ get; set; }

		public string TempId { get; set; }

		/// <summary>
		/// IsStared is a string rather than a bool, so callers test its text instead of a flag.
		/// </summary>
		public string IsStared { get; set; }
		
		public string BlockedContacts {get;set;}
	}
}
