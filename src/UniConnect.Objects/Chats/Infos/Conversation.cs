/*
 * Describes a chat message as seen within a conversation. It maps to the same unibasenotify_chats
 * table and ChatId key as Chat, but has no per-user lists, quoted message or star fields.
 * GetDefaultSort puts the newest CreatedDate first.
 */
using System;
using Unibase.Platform.Data;
using Unibase.Data.Enums;
using Unibase.Data.Sorting;

namespace UniConnect.Chats.Infos
{
    public class Conversation : NBaseInfo, IInfo
    {
        #region Properties


        public System.Int64 ChatGroupId { get; set; }

        public System.Int64 FromUserId { get; set; }

        public System.Int64 ToUserId { get; set; }


        public System.String Message { get; set; }

        public System.String LastSeen { get; set; }

        public System.String ChatId { get; set; }

        public System.Int32 MessageStatusId { get; set; }

        public System.String MessageDeliveredDate { get; set; }

        public System.String MessageReadDate { get; set; }

        public System.String FromUserName { get; set; }

        public System.String ToUserName { get; set; }

        public System.String FilePath { get; set; }


        public System.String FileName { get; set; }


        public System.String FileType { get; set; }


        /// <summary>
        /// This is named ClrearChatFor here but ClearChatFor in Chat, so code that matches
        /// properties by name treats them as different members.
        /// </summary>
        public System.String ClrearChatFor { get; set; }


        public System.Boolean IsDelete { get; set; }

        public System.Boolean IsEdit { get; set; }

        public System.String DeliveredBy { get; set; }


        public System.String ReadBy { get; set; }

        public System.String CommentChatId { get; set; }


        public System.Int32 MessageType { get; set; }

        #endregion


        #region IInfo Implementation


        /// <summary>
        /// ChatConversationId, CreatedBy and CreatedDate are listed although this class declares no
        /// properties with those names.
        /// </summary>
        public enum Property
        {
            ChatId,
            ChatConversationId,
            MessageStatusId,
            ChatGroupId,
            CreatedBy,
            ToUserId,
            CreatedDate
        }

        public override string __PkColumn
        {
            get { return nameof(Conversation.Property.ChatId); }
        }

        public override string __TableName
        {
            get { return "unibasenotify_chats"; }
        }

        /// <summary>
        /// A new list is built per call, ordered newest CreatedDate first.
        /// </summary>
        public SortList GetDefaultSort()
        {
            SortList Sl = new SortList();
            Sl.Add(new Sort("CreatedDate", SortOrder.Desc));
            return Sl;
        }

        #endregion
    }
}
