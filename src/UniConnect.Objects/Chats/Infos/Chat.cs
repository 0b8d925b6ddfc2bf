/*
 * Describes one chat message row stored in the unibasenotify_chats table, keyed by ChatId. Each
 * row carries sender and recipient, group, attachment, edit and delete flags, and delivery and
 * read fields. The ChatUsers list uses the ChatUser type from this same namespace, which carries
 * per-user received and read dates, not the hub's connection state. GetDefaultSort puts the newest
 * CreatedDate first.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Unibase.Platform.Data;
using Unibase.Data.Enums;
using Unibase.Data.Expressions;
using Unibase.Data.Sorting;
using Unibase.Data.Sql;

namespace UniConnect.Chats.Infos
{
    public class Chat : NBaseInfo, IInfo
    {
        #region Properties

        public System.String ChatId { get; set; }

        public System.String Message { get; set; }

        public System.Int32 MessageStatusId { get; set; }

        /// <summary>
        /// Held as a string, unlike MessageSentDate, which is a DateTime.
        /// </summary>
        public System.String MessageDeliveredDate { get; set; }

        public System.String MessageReadDate { get; set; }

        public System.DateTime MessageSentDate { get; set; }

        public System.Int64 ChatGroupId { get; set; }

        public System.Int64 FromUserId { get; set; }

        public System.Int64 ToUserId { get; set; }


        public System.String FilePath { get; set; }


        public System.String FileName { get; set; }


        public System.String FileType { get; set; }


        public System.String ClearChatFor { get; set; }


        public System.Boolean IsDelete { get; set; }

        public System.Boolean IsEdit { get; set; }

        public System.String DeliveredBy { get; set; }

        public System.String FromUserName { get; set; }

        public System.String ToUserName { get; set; }


        public System.String ReadBy { get; set; }

        public System.String CommentChatId { get; set; }


        public System.Int32 MessageType { get; set; }

        public System.String Users { get; set; }

        public System.String RecievedUsers { get; set; }

        public System.String ReadUsers { get; set; }

        public System.Int32 GroupMessageType { get; set; }


        /// <summary>
        /// Users and DeliverdDate and ReadDate
        /// </summary>
        public List<ChatUser> ChatUsers { get; set; }

        public string LastSeen { get; set; }

        public string QuotedMessage { get; set; }

        public string TempId { get; set; }

        /// <summary>
        /// IsStared is a string, not a Boolean like IsDelete and IsEdit.
        /// </summary>
        public string IsStared { get; set; }

        public string BlockedContacts { get; set; }
        #endregion


        #region IInfo Implementation


        /// <summary>
        /// nameof over a member of this enum yields the member's exact text, so __PkColumn returns
        /// "ChatId"; renaming that member here changes the key column string.
        /// </summary>
        public enum Property
        {
            ChatId,
            ChatGroupId,
            MessageType,
            FromUserId,
            MessageDeliveredDate,
            MessageReadDate,
            GroupMessageType,
            BlockedContacts
        }

        public override string __PkColumn
        {
            get { return nameof(Chat.Property.ChatId); }
        }

        public override string __TableName
        {
            get { return "unibasenotify_chats"; }
        }

        /// <summary>
        /// A new list is built on every call, so a caller that adds sorts to the result does not
        /// change the default for later calls.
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
