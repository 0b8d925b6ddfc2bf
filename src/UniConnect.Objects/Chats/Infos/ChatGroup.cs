/*
 * Describes a chat group row in unibasenotify_chatgroups, keyed by ChatGroupId. Each row holds the
 * group's name, photo, privacy flag, last message and its update date, plus two recipient ids,
 * Recipient1 and Recipient2.
 */
using System;
using Unibase.Platform.Data;
using Unibase.Data.Enums;
using Unibase.Data.Sorting;

namespace UniConnect.Chats.Infos
{
    public class ChatGroup : BaseInfo, IInfo
    {
        #region Properties


        public System.Int64 ChatGroupId { get; set; }

        public System.String GroupName { get; set; }

        public System.Boolean IsPrivate { get; set; }

        public System.String LastMessage { get; set; }

        public System.Int64 Recipient1 { get; set; }

        public System.Int64 Recipient2 { get; set; }

        public System.String MessageLastUpdatedDate { get; set; }

        public System.String PhotoUrl { get; set; }
        #endregion


        #region IInfo Implementation


        public enum Property
        {
            ChatGroupId,
            IsPrivate,
            GroupName,
            Recipient1,
            Recipient2,
        }

        public override string __PkColumn
        {
            get { return "ChatGroupId"; }
        }

        public string __TableName
        {
            get { return "unibasenotify_chatgroups"; }
        }

        /// <summary>
        /// Each call returns a new list ordered newest CreatedDate first, so a caller can extend it
        /// without changing the default.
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
