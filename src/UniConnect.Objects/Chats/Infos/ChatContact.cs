/*
 * Describes a chat contact as read from vw_unibasenotify_chatcontactinfo. Each contact carries its
 * private or group chat, last message and update date, online and unread counts, contact details,
 * and block, mute and draft state. Unlike Chat it derives from BaseInfo, and its key column is the
 * literal "ContactId" rather than a nameof over the enum.
 */
using System;
using Unibase.Platform.Data;
using Unibase.Data.Enums;
using Unibase.Data.Sorting;

namespace UniConnect.Chats.Infos
{
    public class ChatContact : BaseInfo, IInfo
    {
        #region Properties


        public System.Int64 ContactId { get; set; }

        public System.Boolean IsBlock { get; set; }

        public System.String ContactName { get; set; }


        public System.Int64 ChatGroupId { get; set; }


        public System.String GroupName { get; set; }

        public System.String LastSeen { get; set; }

        public System.String LastMessage { get; set; }

        public System.String MessageLastUpdatedDate { get; set; }

        public System.String GalmelioId { get; set; }

        public System.Boolean IsPrivate { get; set; }

        public System.String PhotoUrl { get; set; }

        public System.Boolean IsOnline { get; set; }

        public System.Int32 UnReadMessagesCount { get; set; }

        public System.String PhoneNumber { get; set; }

        public System.String EmailId { get; set; }

        public System.Boolean IsLoginEnabled { get; set; }

        public System.Boolean IsRestrictedUser { get; set; }


        public System.Boolean IsMute { get; set; }


        public System.String DraftMessage { get; set; }

        #endregion


        #region IInfo Implementation


        /// <summary>
        /// Several names here differ from this class's property names: OrgContactId against
        /// ContactId, and LoginEnable against IsLoginEnabled. They therefore cannot be swapped for
        /// nameof over the properties.
        /// </summary>
        public enum Property
        {
            OrgContactId,
            ChatGroupId,
            LoginEnable,
            IsPrivate,
            ContactName,
            IsOnline
        }

        public override string __PkColumn
        {
            get { return "ContactId"; }
        }

        public string __TableName
        {
            get { return "vw_unibasenotify_chatcontactinfo"; }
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
