/*
 * Runs a SignalR chat hub that keeps a process-wide list of live connections and relays chat,
 * presence, typing, group-admin and call events to the connections of the right users. Almost
 * every hub method follows the same path: it resolves an identity from a session id, asks the chat
 * manager for the recipient user ids of a chat group, joins those ids with ConnectedUsers to get
 * connection ids, and sends a named client method to them. A connection is routed to only after
 * the client has called UserConnected, because that is the only shown caller of AddConnection.
 * Delivery and read status are worked out in memory by comparing the recipient ids with which
 * recipients hold a connection, or have the group open, at that moment. Video and audio calls
 * build a conference from group members or from a one-to-one pair, register it with the call
 * manager, and then tell every participant connection to join.
 */
using Microsoft.AspNetCore.SignalR;

using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;

using UniConnect.Chats.Hubs;
using UniConnect.Calls.Managers;
using UniConnect.Chats.Managers;
using UniConnect.Chats.Requests;
using Unibase.Security.Principal;
using Unibase.Platform.Data;
using UniConnect.Chats;
using Microsoft.AspNetCore.Authorization;
using Unibase.Platform.Membership;
using UniConnect.Chats.Infos;
using System.Collections.Generic;
using UniConnect.Chats.Packets;
using UniConnect.Chats.Enums;
using Unibase.Core.Helpers.Conference.Enums;
using Unibase.Core.Helpers.Conference.Requests;
using ChatRecipient = UniConnect.Chats.Infos.ChatRecipient;

namespace UniConnect.Chats.Hubs
{
    /// <summary>
    /// SignalR creates a new hub object for each invocation, so anything that must outlive one call
    /// is kept in static fields shared by all instances.
    /// </summary>
    public class ChatHub : Hub
    {
        #region Fields
        /// <summary>
        /// Created on first use by GetChatManager and then reused by every hub instance in the
        /// process.
        /// </summary>
        private static UniConnect.Chats.Managers.IChatManager _chatManager = null;
        /// <summary>
        /// Created on first use by GetCallManager; only the two call methods use it.
        /// </summary>
        private static UniConnect.Calls.Managers.ICallManager _callManager = null;
        /// <summary>
        /// One ChatUser per SignalR connection, so a user with several tabs or devices has several
        /// entries sharing a UserId. The list itself is immutable and is swapped with
        /// ImmutableInterlocked.Update, so readers always see a whole snapshot, but the ChatUser
        /// objects in it are mutable (UpdateActiveChatGroup changes ActiveChatGroupId in place).
        /// </summary>
        private static ImmutableList<ChatUser> ConnectedUsers = ImmutableList<ChatUser>.Empty;
        #endregion

        #region Constructors

        public ChatHub() : base()
        {

        }
        /// <summary>
        /// Returns the shared chat manager, constructing a ChatManager only when the static field
        /// is still null.
        /// </summary>
        private static UniConnect.Chats.Managers.IChatManager GetChatManager()
        {
            if (_chatManager == null)
            {
                _chatManager = new UniConnect.Chats.Managers.ChatManager();
            }
            return _chatManager;
        }

        /// <summary>
        /// Returns the shared call manager, constructing a CallManager only when the static field
        /// is still null.
        /// </summary>
        private static UniConnect.Calls.Managers.ICallManager GetCallManager()
        {
            if (_callManager == null)
            {
                _callManager = new UniConnect.Calls.Managers.CallManager();
            }
            return _callManager;
        }

        #endregion

        #region Unibase.OnConnectedAsync
        /// <summary>
        /// Adds nothing to the base behaviour; the new connection is not tracked until the client
        /// invokes UserConnected.
        /// </summary>
        public override Task OnConnectedAsync()
        {
            return base.OnConnectedAsync();
        }

        #endregion

        #region Unibase.OnDisconnectedAsync

        /// <summary>
        /// Removes the closing connection's entry and, only when it was the last connection for
        /// that UnibaseId, marks the user offline, updates last seen and sends onUserDisconnected.
        /// </summary>
        public async override Task OnDisconnectedAsync(Exception stopCalled)
        {
            // Finds nothing, and so does nothing, when the client never called UserConnected or
            // when UserDisConnected already removed its entries.
            var item = ConnectedUsers.FirstOrDefault(x => x.ConnectionId == Context.ConnectionId);
            if (item != null)
            {
                ImmutableInterlocked.Update(ref ConnectedUsers, users => users.Remove(item));

                // Remaining connections are matched on UnibaseId, not UserId. Example: a user with
                // two tabs closes one and one entry remains, so no offline notice goes out;
                // closing the second leaves zero and triggers the block below.
                var remainingConnections = ConnectedUsers.Where(u => u.UnibaseId == item.UnibaseId);

                if (remainingConnections.Count() == 0)
                {
                    // The disconnect context carries no identity here, so it is rebuilt from the
                    // session id stored on the departing entry.
                    ActionRequest request = new ActionRequest()
                    {
                        Identity = GetIdentity(item.SessionId)
                    };
                    string userId = item.UnibaseId;
                    // Copies the departing entry's identifiers and its last active group into the
                    // payload for onUserDisconnected.
                    Chats.Packets.Connect _packet = new Chats.Packets.Connect();

                    _packet.UnibaseId = item.UnibaseId;
                    _packet.UserId = item.UserId;
                    _packet.UserName = item.UserName;
                    _packet.ActiveChatGroupId = item.ActiveChatGroupId;

                    // Passing false skips the mark-all-read step and broadcasts onlinestatus false
                    // to the listed users' connections.
                    await UpdateOnlineStatus(item.SessionId, false, item.UserId);

                    //Calling UpdateLastSeenByRecipientIdAsync from chatmanager
                    await GetChatManager().UpdateLastSeenByRecipientIdAsync(request, item.UserId);
                    //trigger SignalR hub client method to notify about user has went offline.
                    await Clients.Client(item.ConnectionId).SendAsync("onUserDisconnected", _packet);
                }
            }
                
        }

        #endregion

        #region ConnectedUser
        /// <summary>
        /// Registers the calling connection and then announces the user as online. A repeated call
        /// from the same connection adds no second entry, but the online broadcast runs again.
        /// </summary>
        public async Task UserConnected(Connect packet)
        {
            AddConnection(packet.UserName, packet.UserId, packet.UnibaseId, packet.SessionId);

            await UpdateOnlineStatus(packet.SessionId, true, packet.UserId);
        }
        #endregion

        #region UpdateChatCount
        /// <summary>
        /// Tells every connection of the given user to refresh its chat count; the client method
        /// gets no arguments.
        /// </summary>
        public void updatechatcount(long userid)
        {
            var connectionInfo = ConnectedUsers.Where(x => x.UserId == userid).Select(x => x.ConnectionId).ToList();
            if (connectionInfo != null && connectionInfo.Count > 0)
            {
                Clients.Clients(connectionInfo).SendAsync(ClientMethods.updatechatcount.ToString());
            }
        }
        #endregion

        #region UpdateOnlineStatus
        /// <summary>
        /// When onlinestatus is true it first calls UpdateAllMessagesAsync for the session's
        /// identity. In both cases it fetches OnlineStatusAsync and sends onlinestatus(userid,
        /// onlinestatus) to every connection of each user in that result.
        /// </summary>
        public async Task UpdateOnlineStatus(string sessionid, bool onlinestatus, long userid)
        {
            
            
            ActionRequest request = new ActionRequest()
            {
                Identity = GetIdentity(sessionid)
            };
            // The select request is derived from the action request, so both carry the same
            // identity.
            SelectRequest srequest = SelectRequest.FromRequest(request);


            if (onlinestatus)
            {
                ActionResponse result = await GetChatManager().UpdateAllMessagesAsync(request);

            }
            // Each entry's Key is compared with ChatUser.UserId, so the keys are treated as user
            // ids; users in the result with no connection are skipped.
            var list = await GetChatManager().OnlineStatusAsync(srequest);
            foreach (var id in list)
            {
                
                    var conn = ConnectedUsers.Where(u => u.UserId == id.Key).Select(x => x.ConnectionId).ToList();
                    if (conn != null & conn.Count > 0)
                    {
                        await Clients.Clients(conn).SendAsync(ClientMethods.onlinestatus.ToString(), userid,onlinestatus);
                    }
                
            }
        }
        #endregion

        #region UpdatingUserStatus
        /// <summary>
        /// Sends the caller's connections the ids of users from OnlineStatusAsync that currently
        /// hold at least one connection. Example: keys 5, 7 and 9 with only user 7 connected sends
        /// the list [7].
        /// </summary>
        public async Task updateotherstatus(string sessionid, long userid)
        {
            SelectRequest request = new SelectRequest()
            {
                Identity = GetIdentity(sessionid)
            };
            var list = await GetChatManager().OnlineStatusAsync(request);
            List<long> connections = new List<long>();
            foreach (var id in list)
            {
                // A null connection id here means that user has no entry in ConnectedUsers.
                var connectedusers = ConnectedUsers.Where(u => u.UserId == id.Key).Select(x => x.ConnectionId).FirstOrDefault();
                if (connectedusers != null)
                {
                    connections.Add(id.Key);
                }
            }

            // If the requesting user has no connection, the computed list is dropped without being
            // sent.
            var con = ConnectedUsers.Where(u => u.UserId == userid).Select(x => x.ConnectionId).ToList();

            if (con.Count>0)
            {
                await Clients.Clients(con).SendAsync(ClientMethods.updatedstatus.ToString(), connections);
            }
        }
        #endregion


        #region UnConnectedUser
        /// <summary>
        /// Acts only when the calling connection belongs to userId, then removes every entry of
        /// that user, including other tabs or devices. No offline notice is sent here, and a later
        /// OnDisconnectedAsync for those connections finds no entry and sends none either.
        /// </summary>
        public void UserDisConnected(long userId)
        {
            if (ConnectedUsers.Any(u => u.ConnectionId == Context.ConnectionId && u.UserId == userId))
            {
                RemoveUser(userId);
            }
        }
        #endregion

        #region UserTyping
        /// <summary>
        /// Relays a typing packet to every non-blocked member of the chat group except the sender,
        /// using the recipient list from GetChatRecipientsbyChatGroupIdAsync rather than
        /// GetToRecipientsAsync.
        /// </summary>
        public async Task UserTyping(Typing packet)
        {
           
            SelectRequest srequest = new SelectRequest()
            {
                Identity = GetIdentity(packet.SessionId)
            };
           
            SelectResponse<List<ChatRecipient>> recipientslist = await GetChatManager().GetChatRecipientsbyChatGroupIdAsync(srequest, packet.ChatGroupId);

            if (recipientslist.Result.Count > 0)
            {
                // Recipients flagged IsBlock receive no typing notice.
                var finalrecipients = recipientslist.Result.Where(x=>!x.IsBlock).ToList();
               
                foreach (ChatRecipient recipient in finalrecipients)
                {
                    // The sender is excluded by comparing the recipient's id with
                    // packet.FromUserId, so the sender's own other tabs see nothing either.
                    var conns = ConnectedUsers.Where(u => u.UserId == recipient.RecipientId && recipient.RecipientId != packet.FromUserId).Select(u => u.ConnectionId).ToList();
                    if (conns.Count > 0)
                    {
                        await Clients.Clients(conns).SendAsync(ClientMethods.onUserTyping.ToString(), packet);
                    }
                }
            }

        }

        #endregion

        #region Update Delivery Status

        /// <summary>
        /// Copies the packet into a Chat and, for ordinary messages, sets RecievedUsers to the
        /// recipients that hold a connection. When every recipient is connected it stamps
        /// MessageDeliveredDate and notifies the sender's connections; the updated Chat is returned
        /// to the caller for saving.
        /// </summary>
        public async Task<UniConnect.Chats.Requests.Chat> UpdateDeliveryStatus(MessageDetails packet)
        {
            ActionRequest request = new ActionRequest
            {
                Identity = GetIdentity(packet.SessionId)
            };
            SelectRequest srequest = SelectRequest.FromRequest(request);

            UniConnect.Chats.Requests.Chat chatobj = new UniConnect.Chats.Requests.Chat();
            chatobj.ChatId = packet.ChatId;
            chatobj.ChatGroupId = packet.ChatGroupId;
            chatobj.FromUserId = packet.FromUserId;
            chatobj.FromUserName = packet.FromUserName;
            chatobj.ToUserId = packet.ToUserId;
            chatobj.CreatedDate = packet.CreatedDate;
            chatobj.Message = packet.Message;
            chatobj.LastSeen = packet.LastSeen;
            chatobj.MessageStatusId = packet.MessageStatusId;
            chatobj.MessageReadDate = packet.MessageReadDate;
            chatobj.StatusId = packet.StatusId;
            chatobj.CreatedBy = packet.CreatedBy;
            chatobj.FilePath = packet.FilePath;
            chatobj.FileName = packet.FileName;
            chatobj.FileType = packet.FileType;
            chatobj.CommentChatId = packet.CommentChatId;
            chatobj.QuotedMessage = packet.QuotedMessage;
            chatobj.TempId = packet.TempId;
            chatobj.MessageType = packet.MessageType;
            chatobj.MessageSentDate = packet.MessageSentDate;
            chatobj.Users = packet.Users;
            chatobj.ReadUsers = packet.ReadUsers;
            chatobj.ClearChatFor = packet.ClearChatFor;
            chatobj.IsDelete = packet.IsDelete;
            chatobj.IsEdit = packet.IsEdit;
            chatobj.DeliveredBy = packet.DeliveredBy;
            chatobj.ReadBy = packet.ReadBy;
            chatobj.GroupMessageType = packet.GroupMessageType;
            // Any non-zero GroupMessageType returns the plain copy, with no recipient lookup, no
            // delivery date and no notification.
            if(chatobj.GroupMessageType != 0) {
                return chatobj;
            }
            var recipients = await GetChatManager().GetToRecipientsAsync(srequest, packet.ChatGroupId, packet.FromUserId);
            // The join yields one user id per connection, so a recipient with two tabs appears
            // twice. Example: recipients [4, 6] with user 4 on two connections gives "4|4".
            var ConnectUsers = from connection in ConnectedUsers join User in recipients on connection.UserId equals User select connection.UserId;

            chatobj.RecievedUsers = string.Join<long>("|", ConnectUsers);

            // When nobody is connected the joined string is empty and Split returns a single empty
            // entry, which this filter removes, leaving no users.
            var recievedUsers = chatobj.RecievedUsers.Split("|").ToList().Where(x => x != "");

            List<long> users = recievedUsers.Select(long.Parse).ToList();

            // Except is a set difference, so duplicate ids do not matter. Continuing the example,
            // [4, 6] minus [4] leaves [6], so no delivery date is set. An empty recipient list
            // leaves nothing unmatched and does set the date.
            List<long> unMatchedRecords = recipients.Except(users).ToList();

            if (unMatchedRecords.Count == 0)
            {
                // Stored as a string through DateTime.ToString, so its format follows the server's
                // current culture.
                chatobj.MessageDeliveredDate = DateTime.UtcNow.ToString();
            }
            // MessageDeliveredDate is not copied from the packet above, so this test is true only
            // when the assignment just before it ran.
            if (!string.IsNullOrEmpty(chatobj.MessageDeliveredDate))
            {
                // Writes the results back into the caller's packet, so SendPrivateMessage later
                // forwards them to the recipients too.
                packet.RecievedUsers = chatobj.RecievedUsers;
                packet.MessageDeliveredDate = chatobj.MessageDeliveredDate;
                var connections = ConnectedUsers.Where(x => x.UserId == packet.FromUserId).Select(x => x.ConnectionId).ToList();
                await Clients.Clients(connections).SendAsync(ClientMethods.UpdateDeliveryStatus.ToString(), packet); ;

            }

            return chatobj;

        }

        #endregion

        #region Update Read Status

        /// <summary>
        /// Works like UpdateDeliveryStatus, but counts only recipient connections whose
        /// ActiveChatGroupId equals this group. When all recipients have the group open it stamps
        /// both the delivered and read dates and notifies the sender's connections.
        /// </summary>
        public async Task<UniConnect.Chats.Requests.Chat> UpdateReadStatus(MessageDetails packet)
        {
            ActionRequest request = new ActionRequest
            {
                Identity = GetIdentity(packet.SessionId)
            };
            SelectRequest srequest = SelectRequest.FromRequest(request);

            UniConnect.Chats.Requests.Chat chatobj = new UniConnect.Chats.Requests.Chat();
            chatobj.ChatId = packet.ChatId;
            chatobj.ChatGroupId = packet.ChatGroupId;
            chatobj.FromUserId = packet.FromUserId;
            chatobj.FromUserName = packet.FromUserName;
            chatobj.ToUserId = packet.ToUserId;
            chatobj.CreatedDate = packet.CreatedDate;
            chatobj.Message = packet.Message;
            chatobj.LastSeen = packet.LastSeen;
            chatobj.MessageStatusId = packet.MessageStatusId;
            // The delivery date is carried over from the packet, while MessageReadDate is not
            // copied, so the read date stays empty unless every recipient is viewing the group.
            chatobj.MessageDeliveredDate = packet.MessageDeliveredDate;
            chatobj.StatusId = packet.StatusId;
            chatobj.CreatedBy = packet.CreatedBy;
            chatobj.FilePath = packet.FilePath;
            chatobj.FileName = packet.FileName;
            chatobj.FileType = packet.FileType;
            chatobj.CommentChatId = packet.CommentChatId;
            chatobj.QuotedMessage = packet.QuotedMessage;
            chatobj.TempId = packet.TempId;
            chatobj.MessageType = packet.MessageType;
            chatobj.MessageSentDate = packet.MessageSentDate;
            chatobj.Users = packet.Users;
            chatobj.RecievedUsers = packet.RecievedUsers;
            chatobj.ClearChatFor = packet.ClearChatFor;
            chatobj.IsDelete = packet.IsDelete;
            chatobj.IsEdit = packet.IsEdit;
            chatobj.DeliveredBy = packet.DeliveredBy;
            chatobj.ReadBy = packet.ReadBy;
            chatobj.GroupMessageType = packet.GroupMessageType;
            if(chatobj.GroupMessageType != 0) {
                return chatobj;
            }
            var recipients = await GetChatManager().GetToRecipientsAsync(srequest, packet.ChatGroupId, packet.FromUserId);

            // Example: recipients [4, 6], where user 4 has this group open and user 6 is viewing
            // another, gives ReadUsers "4", leaves [6] unmatched and sets no read date.
            var activeChatGroups = ConnectedUsers.Where(x => x.ActiveChatGroupId == packet.ChatGroupId).ToList();
            var ConnectUsers = from connection in activeChatGroups join User in recipients on connection.UserId equals User select connection.UserId;

            chatobj.ReadUsers = string.Join<long>("|", ConnectUsers);

            var readUsers = chatobj.ReadUsers.Split("|").ToList().Where(x => x != "");

            List<long> users = readUsers.Select(long.Parse).ToList();

            List<long> unMatchedRecords = recipients.Except(users).ToList();

            if (unMatchedRecords.Count == 0)
            {
                chatobj.MessageDeliveredDate = DateTime.UtcNow.ToString();
                chatobj.MessageReadDate = DateTime.UtcNow.ToString();

            }
            // These writes overwrite the caller's packet; the delivered date stays as it was
            // unless the all-read branch replaced it with the current time.
            packet.MessageDeliveredDate = chatobj.MessageDeliveredDate;
            packet.MessageReadDate = chatobj.MessageReadDate;
            packet.ReadUsers = chatobj.ReadUsers;

            var FromConnections = ConnectedUsers.Where(x => x.UserId == packet.FromUserId).Select(x => x.ConnectionId).ToList();

            // The sender is told only when a read date exists, that is only when every recipient
            // had the group open.
            if (!string.IsNullOrEmpty(packet.MessageReadDate))
            {
                await Clients.Clients(FromConnections).SendAsync(ClientMethods.UpdateReadStatus.ToString(), packet); ;

            }

            return chatobj;
        }

        #endregion

        #region MessageEdit
        /// <summary>
        /// Forwards an edited message to every connection of the recipients that
        /// GetToRecipientsAsync returns for the group and sender; nothing is saved here.
        /// </summary>
        public async Task Editmessage(MessageDetails packet)
        {
            SelectRequest srequest = new SelectRequest()
            {
                Identity = GetIdentity(packet.SessionId)
            };
            var users = await GetChatManager().GetToRecipientsAsync(srequest, packet.ChatGroupId, packet.FromUserId);

            var connections = ConnectedUsers.Join(users, con => con.UserId, user => user, (con, user) => con.ConnectionId).ToList();

            if (connections.Count > 0)
            {
                await Clients.Clients(connections).SendAsync(ClientMethods.Editedmsg.ToString(), packet);
            }
        }
        #endregion

        #region UpdateActiveChatGroup
        /// <summary>Update the active chat group
        /// </summary>
        /// <param name="packet"></param>
        public async Task UpdateActiveChatGroup(Connect packet)
        {
            // Entries are matched by session id, so all connections that share a session count
            // here.
            var Connections = ConnectedUsers.Where(u => u.SessionId == packet.SessionId).Select(u => u.ConnectionId).ToList();

            if (Connections.Count > 0)
            {
                // Find returns only the first entry with this session, and its ActiveChatGroupId
                // is changed in place on the shared object, so other connections sharing the
                // session keep their old group.
                ConnectedUsers.Find(u => u.SessionId == packet.SessionId).ActiveChatGroupId = packet.ActiveChatGroupId;
                // A zero group id only clears the active group; any other value also marks that
                // group's messages read and tells the other viewers.
                if (packet.ActiveChatGroupId != 0)
                {
                    await OnPrivateWindowOpened(packet.ActiveChatGroupId, packet.SessionId);
                }
            }
        }
        #endregion

        #region OnMessageSended
        /// <summary>
        /// Relays a new message and saves it, but only when at least one recipient holds a
        /// connection. With no recipients, or none connected, the method returns without saving or
        /// sending. The delivery step runs first and the read step only runs if another user is
        /// viewing the group, so the read dates build on the delivery result.
        /// </summary>
        public async Task SendPrivateMessage(MessageDetails packet)
        {
            List<string> connections = new List<string>();
            SelectRequest srequest = new SelectRequest()
            {
                Identity = GetIdentity(packet.SessionId)
            };
            ActionRequest request = ActionRequest.FromRequest(srequest);
            List<long> chatrecipientsinfo = await GetChatManager().GetToRecipientsAsync(srequest, packet.ChatGroupId, packet.FromUserId);

            if (chatrecipientsinfo.Count > 0)
            {
                // A deferred query over the current ConnectedUsers snapshot; each ToList below
                // runs the join again over that same list.
                var connection = ConnectedUsers.Join(chatrecipientsinfo, con => con.UserId, chatrecipients => chatrecipients, (con, chatrecipients) => con.ConnectionId);
                if (connection.ToList().Count > 0)
                {
                    UniConnect.Chats.Requests.Chat chatobj = new UniConnect.Chats.Requests.Chat();
                    // Lists connections of users other than the sender that currently have this
                    // group open; it decides whether the read step runs.
                    var ActiveChatGroupConnections = ConnectedUsers.Where(u => u.ActiveChatGroupId == packet.ChatGroupId && u.UserId != packet.FromUserId).Select(u => u.ConnectionId).ToList();

                    // UpdateDeliveryStatus already writes these fields into the packet, so the two
                    // copies below repeat the same values.
                    chatobj = await UpdateDeliveryStatus(packet);
                    packet.RecievedUsers = chatobj.RecievedUsers;
                    packet.MessageDeliveredDate = chatobj.MessageDeliveredDate;

                    if (ActiveChatGroupConnections.Count > 0)
                    {
                        // Replaces chatobj, so the saved Chat carries ReadUsers and, when everyone
                        // is viewing the group, the read date.
                        chatobj = await UpdateReadStatus(packet);


                    }
                    // Non-zero GroupMessageType messages are not saved here; both status methods
                    // also return early for them.
                    if (chatobj.GroupMessageType == 0) {
                        await GetChatManager().SaveChatAsync(request,chatobj);
                    }
                    

                    // Recipients receive the packet with the delivery and read fields filled in by
                    // the steps above.
                    await Clients.Clients(connection.ToList()).SendAsync(ClientMethods.onMessageReceived.ToString(), packet);
                }


            }

        }
        #endregion

        #region Deleteforeveryone

        /// <summary>
        /// Sends Deleteforeveryone to each recipient connection, one awaited send per connection;
        /// nothing is deleted in storage here.
        /// </summary>
        public async Task DeleteForAll(MessageDetails packet)
        {
            SelectRequest srequest = new SelectRequest()
            {
                Identity = GetIdentity(packet.SessionId)
            };
            var users = await GetChatManager().GetToRecipientsAsync(srequest, packet.ChatGroupId, packet.FromUserId);
            var conns = ConnectedUsers.Where(u => users.Contains(u.UserId)).Select(u => u.ConnectionId).ToList();
            if (conns.Count > 0)
            {
                foreach (var con in conns)
                {
                    await Clients.Client(con).SendAsync(ClientMethods.Deleteforeveryone.ToString(), packet);

                }
            }
        }
        #endregion

        #region MakeAdmin

        /// <summary>
        /// Recipients are resolved relative to the user behind the session rather than a packet
        /// sender. Every connection of those recipients receives makeadmin(recipientid,
        /// chatGroupId).
        /// </summary>
        public async Task MakeAdmin(string sessionId, long chatGroupId,long recipientid)
        {
            ActionRequest request = new ActionRequest()
            {
                Identity = GetIdentity(sessionId)
            };
            SelectRequest srequest = SelectRequest.FromRequest(request);

            var recipientslist = await GetChatManager().GetToRecipientsAsync(srequest, chatGroupId, request.Identity.UserId);

            var connections = ConnectedUsers.Join(recipientslist, connection => connection.UserId, User => User, (connection, User) => connection.ConnectionId);
            await Clients.Clients(connections.ToList()).SendAsync(ClientMethods.makeadmin.ToString(), recipientid, chatGroupId);
        }
        #endregion

        #region RemoveAdmin
        /// <summary>
        /// Mirrors MakeAdmin, sending removeadmin(recipientid, chatGroupId) to the recipients'
        /// connections.
        /// </summary>
        public async Task RemoveAdmin(string sessionId, long chatGroupId, long recipientid)
        {
            ActionRequest request = new ActionRequest()
            {
                Identity = GetIdentity(sessionId)
            };
            SelectRequest srequest = SelectRequest.FromRequest(request);
            var recipientslist = await GetChatManager().GetToRecipientsAsync(srequest, chatGroupId, request.Identity.UserId);

            var connections = ConnectedUsers.Join(recipientslist, connection => connection.UserId, User => User, (connection, User) => connection.ConnectionId);
            await Clients.Clients(connections.ToList()).SendAsync(ClientMethods.removeadmin.ToString(), recipientid, chatGroupId);
        }
        #endregion

        #region RemoveFromGroup

        /// <summary>
        /// Notifies the group's recipients that a participant was removed, and also adds the
        /// removed user to the target list when that user is not the caller.
        /// </summary>
        public async Task RemoveParticipants(string sessionId, long chatgroupId, long recipientId)
        {
            
            SelectRequest srequest = new SelectRequest()
            {
                Identity = GetIdentity(sessionId)
            };
            ActionRequest arequest = ActionRequest.FromRequest(srequest);
            var recipientslist = await GetChatManager().GetToRecipientsAsync(srequest, chatgroupId, arequest.Identity.UserId);
            // When the caller removes themself, their id is not added, so their own connections
            // are reached only if the recipient lookup already returns them.
            if (srequest.Identity.UserId != recipientId)
            {
                
            recipientslist.Add(recipientId);
            }

            var users = ConnectedUsers.Join(recipientslist, connection => connection.UserId, User => User, (connection, User) => connection.ConnectionId);
            await Clients.Clients(users.ToList()).SendAsync(ClientMethods.removeparticipant.ToString(), recipientId, chatgroupId);
        }
        #endregion

        #region AddParticipants to routegroup

        /// <summary>
        /// The session is taken from the calling connection's ConnectedUsers entry, so it is null
        /// unless this connection called UserConnected. The group comes from the first list
        /// element, so an empty list fails at that index.
        /// </summary>
        public async Task Addparticipants(List<ChatRecipient> ChatGrpDetails)
        {
            string connectionId = Context.ConnectionId;
            string sessionId = ConnectedUsers.Where(x => x.ConnectionId == connectionId).Select(x => x.SessionId).FirstOrDefault();
            SelectRequest srequest = new SelectRequest()
            {
                Identity = GetIdentity(sessionId)
            };
            ActionRequest arequest = ActionRequest.FromRequest(srequest);
            var recipientslist = await GetChatManager().GetToRecipientsAsync(srequest, ChatGrpDetails[0].ChatGroupId, arequest.Identity.UserId);

            var connections = ConnectedUsers.Join(recipientslist, con => con.UserId, recipient => recipient, (con, recipient) => con.ConnectionId);

            await Clients.Clients(connections.ToList()).SendAsync(ClientMethods.addParticipants.ToString(), ChatGrpDetails);
        }
        #endregion

        #region ChangeProfileImage

        /// <summary>
        /// Relays the updated group to the recipients' connections; a null or empty recipient list
        /// sends nothing.
        /// </summary>
        public async Task ChangeProfileImage(UniConnect.Chats.Requests.ChatGroup chatGroup, string sessionId)
        {
            ActionRequest request = new ActionRequest()
            {
                Identity = GetIdentity(sessionId)
            };
            SelectRequest srequest = SelectRequest.FromRequest(request);
            var recipientslist = await GetChatManager().GetToRecipientsAsync(srequest, chatGroup.ChatGroupId, request.Identity.UserId);

            if (recipientslist != null && recipientslist.Count > 0)
            {
                var connections = ConnectedUsers.Join(recipientslist, con => con.UserId, chatrecipients => chatrecipients, (con, chatrecipients) => con.ConnectionId);

                await Clients.Clients(connections.ToList()).SendAsync(ClientMethods.ChangeProfileImage.ToString(), chatGroup);
            }
        }
        #endregion

        #region UpdateMessageStatus

        /// <summary>
        /// Marks all messages of the group as read for the session's user through
        /// ReadAllGroupMessagesAsync, then tells every other user currently viewing the group, one
        /// connection at a time.
        /// </summary>
        public async Task OnPrivateWindowOpened(long ActiveChatGroupId, string sessionId)
        {
            List<string> connection = new List<string>();
            ActionRequest request = new ActionRequest()
            {
                Identity = GetIdentity(sessionId)
            };

            /***
             :input ********
            1.ActiveChatGroupId
            2.Identity:{sessionid,userid}
            */
            ActionResponse result = await GetChatManager().ReadAllGroupMessagesAsync(request, ActiveChatGroupId);



            // The caller's own connections are excluded by user id, not by connection, so the
            // caller's other tabs on this group are skipped too.
            connection = ConnectedUsers.Where(u => u.ActiveChatGroupId == ActiveChatGroupId && u.UserId != request.Identity.UserId).Select(u => u.ConnectionId).ToList();
            if (connection.Count > 0)
            {
                foreach (var conn in connection)
                {
                    await Clients.Client(conn).SendAsync(ClientMethods.OnPrivateWindowOpened.ToString(), ActiveChatGroupId);
                }
            }
        }

        /// <summary>
        /// Relays the renamed group object to the recipients' connections when the recipient list
        /// is not empty.
        /// </summary>
        public async Task OnGroupNameChanged(UniConnect.Chats.Requests.ChatGroup obj,string sessionid)
        {
            SelectRequest request = new SelectRequest()
            {
                Identity = GetIdentity(sessionid)
            };
            var recipients = await GetChatManager().GetToRecipientsAsync(request,obj.ChatGroupId,request.Identity.UserId);
            if(recipients.Count>0)
            {
                var connections = ConnectedUsers.Join(recipients,con => con.UserId,chatrecipients => chatrecipients,(con, chatrecipients) => con.ConnectionId);
                await Clients.Clients(connections.ToList()).SendAsync(ClientMethods.OnGroupNameChanged.ToString(),obj);
            }
        }

        #endregion

        #region Vedio Channel
        /// <summary>
        /// Forwards the packet as EnableVedio to every connection of packet.ToUserId; with no
        /// connections the send targets an empty list.
        /// </summary>
        public async Task OpenVideo(Typing packet)
        {
            var conns = ConnectedUsers.Where(u => u.UserId == packet.ToUserId).Select(u => u.ConnectionId).ToList();
            if (conns != null)
                await Clients.Clients(conns).SendAsync(ClientMethods.EnableVedio.ToString(), packet);
        }

        /// <summary>
        /// Creates a video call and tells every participant connection to join it. For a group
        /// call, every recipient becomes a participant, with the caller as Host, and the conference
        /// id is the chat group id. For a one-to-one call there are exactly two participants and
        /// the conference id is the other user's id.
        /// </summary>
        public async Task EnableVedio(UniConnect.Chats.Packets.Conference packet)
        {
            

            SelectRequest srequest = new SelectRequest();
            srequest.Identity = GetIdentity(packet.SessionId);

            Unibase.Core.Helpers.Conference.Requests.Conference obj = new Unibase.Core.Helpers.Conference.Requests.Conference();
            obj.ChannelType = ChannelType.Video;
            obj.ConferenceType = ConferenceType.Video;
            // This default name is kept for group calls only when the group lookup returns no
            // name; the one-to-one branch replaces it with ToUserName.
            obj.ConferenceName = packet.FromUserName;

            List<Participant> participants = new List<Participant>();
            if (packet.ChatGroupId != 0)
            {
                // Blocked recipients are not filtered here, unlike in UserTyping.
                SelectResponse<List<ChatRecipient>> chatrecipients = await GetChatManager().GetChatRecipientsbyChatGroupIdAsync(srequest, packet.ChatGroupId);

                if (chatrecipients.Result.Count > 0)
                {
                    

                    foreach (ChatRecipient chatRecipient in chatrecipients.Result)
                    {
                        var participant = new Participant();
                        participant.ParticipantId = chatRecipient.RecipientId;
                        participant.ParticipantName = chatRecipient.ContactName;
                        participant.ParticipantType = Unibase.Core.Helpers.Conference.Enums.ParticipantType.IndividualInternal;
                        // The recipient whose id matches the caller is marked Host; all the others
                        // stay IndividualInternal.
                        if (chatRecipient.RecipientId == packet.FromUserId)
                        {
                            participant.ParticipantType = ParticipantType.Host;
                        }
                        participants.Add(participant);
                    }
                }

                SelectResponse<UniConnect.Chats.Infos.ChatGroup> chatgroupinfo = await GetChatManager().GetChatGroupAsync(srequest, packet.ChatGroupId);
                if (chatgroupinfo.Result != null)
                {
                    if(!string.IsNullOrEmpty(chatgroupinfo.Result.GroupName))
                    obj.ConferenceName = chatgroupinfo.Result.GroupName;
                }
                obj.ConferenceId = packet.ChatGroupId;
                obj.Participants = participants;
            }

            else
            {
                var participant = new Participant();
                participant.ParticipantId = packet.FromUserId;
                participant.ParticipantName = packet.FromUserName;
                participant.ParticipantType = ParticipantType.Host;
                participants.Add(participant);
                participant = new Participant();
                participant.ParticipantId = packet.ToUserId;
                participant.ParticipantName = packet.ToUserName;
                participant.ParticipantType = ParticipantType.IndividualInternal;
                participants.Add(participant);
                obj.ConferenceId = packet.ToUserId;
                obj.ConferenceName = packet.ToUserName;
                obj.Participants = participants;

            }
            // The conference is registered before any client is told, so clients receiving
            // EnableMeeting can look it up by id.
            await GetCallManager().CreateCallAsync(obj);

            List<ChatUser> connections = new List<ChatUser>();
            // Collects every connection of every participant, the caller's own tabs included, and
            // each receives EnableMeeting(conferenceId, its own UserId).
            foreach (Participant participant in participants) 
            {
                var conn = ConnectedUsers.Where(x => x.UserId == participant.ParticipantId).ToList();
                if (conn.Count > 0)
                {
                    connections.AddRange(conn);
                }

            }
            if(connections.Count>0)
            {
                foreach(ChatUser conn in connections)
                {
                    await Clients.Client(conn.ConnectionId).SendAsync(ClientMethods.EnableMeeting.ToString(), obj.ConferenceId, conn.UserId);
                }
            }
        }
        #endregion

        #region Audio Channel

        /// <summary>
        /// Builds and announces a call exactly like EnableVedio; the only difference is ChannelType
        /// Audio, while ConferenceType stays Video.
        /// </summary>
        public async Task EnableAudio(UniConnect.Chats.Packets.Conference packet)
        {
            

            SelectRequest srequest = new SelectRequest
            {
                Identity = GetIdentity(packet.SessionId)
            };

            Unibase.Core.Helpers.Conference.Requests.Conference obj = new Unibase.Core.Helpers.Conference.Requests.Conference();
            obj.ChannelType = Unibase.Core.Helpers.Conference.Enums.ChannelType.Audio;
            obj.ConferenceType = ConferenceType.Video;
            obj.ConferenceName = packet.FromUserName;

            List<Participant> participants = new List<Participant>();
            if (packet.ChatGroupId != 0)
            {
                SelectResponse<List<ChatRecipient>> chatrecipients = await GetChatManager().GetChatRecipientsbyChatGroupIdAsync(srequest, packet.ChatGroupId);
                if (chatrecipients.Result.Count > 0)
                {

                    foreach (ChatRecipient chatRecipient in chatrecipients.Result)
                    {
                        var participant = new Participant();
                        participant.ParticipantId = chatRecipient.RecipientId;
                        participant.ParticipantName = chatRecipient.ContactName;
                        participant.ParticipantType = Unibase.Core.Helpers.Conference.Enums.ParticipantType.IndividualInternal;
                        if (chatRecipient.RecipientId == packet.FromUserId)
                        {
                            participant.ParticipantType = ParticipantType.Host;
                        }
                        participants.Add(participant);
                    }
                }
                SelectResponse<UniConnect.Chats.Infos.ChatGroup> chatgroupinfo = await GetChatManager().GetChatGroupAsync(srequest, packet.ChatGroupId);
                 if (chatgroupinfo.Result != null)
                {
                    if(!string.IsNullOrEmpty(chatgroupinfo.Result.GroupName))
                    obj.ConferenceName = chatgroupinfo.Result.GroupName;
                }
                obj.ConferenceId = packet.ChatGroupId;
                obj.Participants = participants;
            }
            else
            {
                var participant = new Participant();
                participant.ParticipantId = packet.FromUserId;
                participant.ParticipantName = packet.FromUserName;
                participant.ParticipantType = ParticipantType.Host;
                participants.Add(participant);
                participant = new Participant();
                participant.ParticipantId = packet.ToUserId;
                participant.ParticipantName = packet.ToUserName;
                participant.ParticipantType = ParticipantType.IndividualInternal;
                participants.Add(participant);
                obj.ConferenceId = packet.ToUserId;
                obj.ConferenceName = packet.ToUserName;
                obj.Participants = participants;

            }
            // Registered with the call manager before any participant connection is notified.
            await GetCallManager().CreateCallAsync(obj);

            List<ChatUser> connections = new List<ChatUser>();
            foreach (Participant participant in participants)
            {
                var conn = ConnectedUsers.Where(x => x.UserId == participant.ParticipantId).ToList();
                if (conn.Count > 0)
                {
                    connections.AddRange(conn);
                }

            }
            if (connections.Count > 0)
            {
                foreach (ChatUser conn in connections)
                {
                    await Clients.Client(conn.ConnectionId).SendAsync(ClientMethods.EnableMeeting.ToString(), obj.ConferenceId, conn.UserId);
                }
            }
        }
        #endregion

        #region Populating

        /// <summary>
        /// Adds an entry for the calling connection unless one already exists for that connection
        /// id. Matching is on connection id only, so the same user on several connections gets one
        /// entry per connection.
        /// </summary>
        private void AddConnection(string userName, long userId, string unibaseId, string sessionId)
        {

            var id = Context.ConnectionId;
            if (ConnectedUsers.Count(x => x.ConnectionId == id) == 0)
            {
                ImmutableInterlocked.Update(ref ConnectedUsers, users => users.Add(new ChatUser
                {
                    ConnectionId = Context.ConnectionId,
                    UserName = userName,
                    UnibaseId = unibaseId,
                    UserId = userId,
                    SessionId = sessionId
                }));
            }

        }

        /// <summary>
        /// Removes every entry of the user, performing one atomic swap per entry.
        /// </summary>
        private void RemoveUser(long userId)
        {
            var usersToRemove = ConnectedUsers.Where(u => u.UserId == userId).ToList();
            foreach (var chatUser in usersToRemove)
            {
                ImmutableInterlocked.Update(ref ConnectedUsers, users => users.Remove(chatUser));
            }
        }


        /// <summary>
        /// Removes every entry with the given connection id, in the same way as RemoveUser.
        /// </summary>
        private void RemoveConnection(string connectionId)
        {
            var userConnectionsToRemove = ConnectedUsers.Where(u => u.ConnectionId == connectionId).ToList();
            foreach (var chatUser in userConnectionsToRemove)
            {
                ImmutableInterlocked.Update(ref ConnectedUsers, users => users.Remove(chatUser));
            }
        }

        /// <summary>
        /// True when any connection entry exists for the user id.
        /// </summary>
        private bool isAlreadyConnected(long userId)
        {
            var item = ConnectedUsers.Where(u => u.UserId == userId).FirstOrDefault();

            return item != null;
        }

        #endregion

        /// <summary>
        /// Passes the online flag for a contact straight to the chat manager.
        /// </summary>
        private async Task UpdateContactStatus(string sessionId, long userId, bool isOnline)
        {
            await GetChatManager().UpdateContactStatusAsync(sessionId, userId, isOnline);
        }


       


        

        /// <summary>
        /// Every hub method resolves its caller through this registry lookup keyed by session id;
        /// callers read Identity.UserId directly, so a failed lookup surfaces at those reads.
        /// </summary>
        private AppIdentity GetIdentity(string sessionId)
        {
            return IdentityRegistry.GetIdentityBySessionId(sessionId);
        }

        #region SendMessageAndFiles

        /// <summary>
        /// Converts a stored Chat into a MessageDetails packet and sends onMessageReceived to the
        /// connections of every group recipient except the session's user. Unlike
        /// SendPrivateMessage it does not save the message or compute delivery or read status.
        /// </summary>
        public async Task SendMessageAndFiles(UniConnect.Chats.Infos.Chat chatInfo, string authToken)
        {
            // The authToken parameter is used as the session id for the identity lookup.
            ActionRequest request = new ActionRequest()
            {
                Identity = GetIdentity(authToken)
            };
            SelectRequest srequest = new SelectRequest()
            {
                Identity = GetIdentity(authToken)
            };

            MessageDetails _packet = new MessageDetails();
            _packet.ChatId = chatInfo.ChatId;
            _packet.ChatGroupId = chatInfo.ChatGroupId;
            _packet.FromUserId = chatInfo.FromUserId;
            _packet.ToUserId = chatInfo.ToUserId;
            _packet.CreatedDate = chatInfo.CreatedDate;
            _packet.Message = chatInfo.Message;
            _packet.LastSeen = chatInfo.LastSeen;
            _packet.MessageStatusId = chatInfo.MessageStatusId;
            _packet.MessageDeliveredDate = chatInfo.MessageDeliveredDate;
            _packet.MessageReadDate = chatInfo.MessageReadDate;
            _packet.StatusId = chatInfo.StatusId;
            _packet.CreatedBy = chatInfo.CreatedBy;
            _packet.FilePath = chatInfo.FilePath;
            _packet.FileName = chatInfo.FileName;
            _packet.FileType = chatInfo.FileType;
            _packet.CommentChatId = chatInfo.CommentChatId;
            _packet.QuotedMessage = chatInfo.QuotedMessage;
            _packet.TempId = chatInfo.TempId;
            _packet.MessageType = chatInfo.MessageType;
            // The sent date is reset to the current UTC time instead of being copied from
            // chatInfo.
            _packet.MessageSentDate = DateTime.UtcNow;
            _packet.Users = chatInfo.Users;
            _packet.FromUserName = chatInfo.FromUserName;
            _packet.RecievedUsers = chatInfo.RecievedUsers;
            _packet.ReadUsers = chatInfo.ReadUsers;
            _packet.ClearChatFor = chatInfo.ClearChatFor;
            _packet.IsDelete = chatInfo.IsDelete;
            _packet.IsEdit = chatInfo.IsEdit;
            _packet.DeliveredBy = chatInfo.DeliveredBy;
            _packet.ReadBy = chatInfo.ReadBy;
            _packet.GroupMessageType = chatInfo.GroupMessageType;

            SelectResponse<List<ChatRecipient>> chatrecipientsinfo = await GetChatManager().GetChatRecipientsbyChatGroupIdAsync(srequest, chatInfo.ChatGroupId);
            if (chatrecipientsinfo.Result.Count > 0)
            {

                foreach (ChatRecipient chatRecipient in chatrecipientsinfo.Result)
                {
                    // Only the user behind the token is skipped; blocked recipients are not
                    // filtered out here.
                    if (chatRecipient.RecipientId != request.Identity.UserId)
                    {
                        var conn = ConnectedUsers.Where(x => x.UserId == chatRecipient.RecipientId).Select(x => x.ConnectionId).ToList();
                        if (conn.Count > 0)
                        {
                            await Clients.Clients(conn).SendAsync(ClientMethods.onMessageReceived.ToString(), _packet);
                        }

                    }

                }
            }
        }

        #endregion
    }
}
