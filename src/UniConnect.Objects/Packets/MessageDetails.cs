/*
 * Packet form of a chat message. It holds the same message fields as the Chat request, adds
 * IsPrivate, GroupName and ToUserPhotoUrl, and has no ChatUsers or IsStared.
 */
using UniConnect.Chats.Providers;
using UniConnect.Chats.Requests;
using System;
using System.Text.Json.Serialization;

namespace UniConnect.Chats.Packets
{
	public class MessageDetails : BasePacket, IPacket
	{
		public long FromUserId { get; set; }

		public string? FromUserName { get; set; }

		public long ToUserId { get; set; }

		public long ChatGroupId { get; set; }

		public DateTime CreatedDate { get; set; }

		public string? Message { get; set; }

		public string? LastSeen { get; set; }

		public string? ChatId { get; set; }

		public int MessageStatusId { get; set; }

		/// <summary>
		/// The delivery and read dates are strings here, while CreatedDate and MessageSentDate are
		/// DateTime, so the code that fills them decides their text format.
		/// </summary>
		public string? MessageDeliveredDate { get; set; }

		public string? MessageReadDate { get; set; }

		public DateTime MessageSentDate { get; set; }

		public int StatusId { get; set; }

		public long CreatedBy { get; set; }

		public string? FilePath { get; set; }

		public string? FileName { get; set; }

		public string? FileType { get; set; }

		public string? CommentChatId { get; set; }

		public string? QuotedMessage { get; set; }

		public string? TempId { get; set; }

		public int MessageType { get; set; }

		/// <summary>
		/// Users, RecievedUsers and ReadUsers are single strings, not lists, so any per-user split
		/// is left to the code that reads them.
		/// </summary>
		public string? Users { get; set; }

		public string? RecievedUsers { get; set; }

		public string? ReadUsers { get; set; }

		public string? ClearChatFor { get; set; }

		public bool IsDelete { get; set; }

		public bool IsEdit { get; set; }

		public string? DeliveredBy { get; set; }

		public string? ReadBy { get; set; }

		public int GroupMessageType { get; set; }

		public bool IsPrivate { get; set; }

		public string? GroupName { get; set; }

		public string? ToUserPhotoUrl { get; set; }
	}
}
