/*
 * Records one recipient's delivery and read dates for a single chat message. It links ChatId to
 * RecipientId in unibasenotify_chatdetails under its own key, ChatDetailId, and holds both dates
 * as strings.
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
    public class ChatDetails : NBaseInfo, IInfo
    {
        #region Properties

        public System.Int64 RecipientId { get; set; }

        public System.String ChatId { get; set; }

        public System.String MessageReadDate { get; set; }

        public System.String MessageDeliveredDate { get; set; }

        public System.String ChatDetailId { get; set; }
        #endregion


        #region IInfo Implementation


        /// <summary>
        /// Only ChatId and RecipientId are listed; __PkColumn returns the key ChatDetailId as a
        /// literal, not through this enum.
        /// </summary>
        public enum Property
        {
            ChatId,
            RecipientId,
        }

        public override string __PkColumn
        {
            get { return "ChatDetailId"; }
        }

        public override string __TableName
        {
            get { return "unibasenotify_chatdetails"; }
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
