/*
 * Describes one member of a chat group, with per-member last seen, admin, status, mute, block and
 * draft fields. GetQuery reads the membership table together with the contact's name and the
 * group's name. GetDefaultSort puts the newest CreatedDate first.
 */
using System;
using System.Data.Common;
using Unibase.Platform.Data;
using Unibase.Data.Enums;
using Unibase.Data.Expressions;
using Unibase.Data.Sorting;
using Unibase.Data.Sql;

namespace UniConnect.Chats.Infos
{
    public class ChatRecipient : BaseInfo, IInfo
    {
        #region Properties


        public System.Int64 ChatRecipientId { get; set; }

        public System.Int64 ChatGroupId { get; set; }

        public System.Int64 RecipientId { get; set; }

        public System.String LastSeen { get; set; }

        public System.String GroupName { get; set; }

        public System.String ContactName { get; set; }

        public System.String PhotoUrl { get; set; }

        public System.Boolean IsPrivate { get; set; }

        public System.Boolean IsAdmin { get; set; }

        public System.Int32 UserStatusId { get; set; }

        public System.String LastMessage { get; set; }

        public System.Boolean IsMute { get; set; }

        public System.String DraftMessage { get; set; }

        public System.Boolean IsBlock { get; set; }
        #endregion


        #region IInfo Implementation


        /// <summary>
        /// CreatedBy has no matching property in this class; it names a column that GetQuery
        /// selects from unibasenotify_chatrecipients.
        /// </summary>
        public enum Property
        {
            ChatRecipientId,
            ChatGroupId,
            RecipientId,
            LastSeen,
            CreatedBy
        }

        public override string __PkColumn
        {
            get { return nameof(ChatRecipient.Property.ChatRecipientId); }
        }

        public string __TableName
        {
            get { return "vw_unibasenotify_chatrecipientsinfo"; }
        }

        /// <summary>
        /// Every column is qualified by its table because chatgroupid exists in both
        /// unibasenotify_chatrecipients and unibasenotify_chatgroups, so an unqualified name would
        /// be ambiguous.
        /// </summary>
        public override Select GetQuery()
        {
           // Only groupname and contactname come from the joined tables. PhotoUrl and IsPrivate
           // have no column in this list, so this query supplies no value for them.
           string[] columns = new string[]
           {
                "unibasenotify_chatrecipients.chatrecipientid",
                "unibasenotify_chatrecipients.chatgroupid",
                "unibasenotify_chatrecipients.recipientid",
                "unibasenotify_chatrecipients.lastseen",
                "unibasenotify_chatrecipients.isadmin",
                "unibasenotify_chatrecipients.userstatusid",
                "unibasenotify_chatrecipients.versionguid",
                "unibasenotify_chatrecipients.tenantid",
                "unibasenotify_chatrecipients.createddate",
                "unibasenotify_chatrecipients.createdby",
                "unibasenotify_chatrecipients.lastupdateddate",
                "unibasenotify_chatrecipients.lastupdatedby",
                "unibasenotify_chatrecipients.draftmessage",
                "unibasenotify_chatrecipients.lastmessage",
                "unibasenotify_chatrecipients.ismute",
                "unibasenotify_chatrecipients.isblock",
                "unibasenotify_chatgroups.groupname",
                "galmeliocrm_contacts.contactname"
           };

            // Both joins are inner joins, so a membership row whose recipientid has no
            // galmeliocrm_contacts row, or whose chatgroupid has no group row, is dropped. For
            // example, recipient 42 with no contact 42 is not returned.
            return new Select("unibasenotify_chatrecipients")
               .Columns(columns)
               .InnerJoin("galmeliocrm_contacts", Exp.EqColumns($"unibasenotify_chatrecipients.recipientid", $"galmeliocrm_contacts.contactid"))
               .InnerJoin("unibasenotify_chatgroups", Exp.EqColumns($"unibasenotify_chatrecipients.chatgroupid", $"unibasenotify_chatgroups.chatgroupid"));
        }


        public SortList GetDefaultSort()
        {
            SortList Sl = new SortList();
            Sl.Add(new Sort("CreatedDate", SortOrder.Desc));
            return Sl;
        }

        #endregion
    }
}
