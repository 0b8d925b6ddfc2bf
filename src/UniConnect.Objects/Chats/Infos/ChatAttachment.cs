/*
 * Describes a file attached within a chat group, stored in unibasenotify_chatattachments and keyed
 * by the string AttachmentId. GetDefaultSort puts the newest CreatedDate first.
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
    public class ChatAttachment : NBaseInfo, IInfo
    {
        #region Properties

        public System.String AttachmentId { get; set; }

        public System.Int64 ChatGroupId { get; set; }

        public System.String AttachmentName { get; set; }

        public System.String FilePath { get; set; }

        public System.String FileType { get; set; }

        public System.String FileImage { get; set; }
        #endregion


        #region IInfo Implementation


        public enum Property
        {
            ChatGroupId,
            AttachmentId
        }

        public override string __PkColumn
        {
            // nameof yields "AttachmentId", the same text as the key property, so the key column
            // string follows this enum member's name.
            get { return nameof(ChatAttachment.Property.AttachmentId); }
        }

        public override string __TableName
        {
            get { return "unibasenotify_chatattachments"; }
        }

        public SortList GetDefaultSort()
        {
            // A new list is built per call, so adding sorts to the result does not alter later
            // defaults.
            SortList Sl = new SortList();
            Sl.Add(new Sort("CreatedDate", SortOrder.Desc));
            return Sl;
        }

        #endregion
    }
}
