/*
 * Manages chat groups, the messages posted in them, and the per-member recipient rows that hold
 * each member's preview text, draft, mute and block flags. Group and recipient entities go through
 * _repository and message entities through _nsRepository, and reads go through the inherited
 * GetSingleAsync and GetListAsync with filter expressions. Most writers open a request transaction
 * and commit or roll back only when StartedLocal shows they began it, so they can run inside
 * callers such as SaveChatAsync. SaveChatAsync may create a private group, saves the message,
 * commits, then notifies recipients and rewrites their preview text. Delivery and read progress
 * are kept as '|'-joined user id lists on each message, and the delivered or read date is stamped
 * once every non-blocked member other than the sender is listed. Per-user hiding uses the
 * comma-joined ClearChatFor list and the '|'-joined BlockedContacts snapshot, and a few reports
 * run hand-built SQL into DataTables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Unibase.Platform.Communications.Core;
using Unibase.Configurations;
using Unibase.Data;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Dependency;
using Unibase.Platform.Data;
using Unibase.Platform.Managers;
using Unibase.Platform.Membership.Managers;
using Unibase.Platform.Membership.Infos;
using UniConnect.Chats.Entities;
using UniConnect.Chats.Enums;
using UniConnect.Chats.Infos;
using Unibase.Platform.Reminders.Managers;
using Unibase.Platform.Reminders.Requests;
using Reminder = Unibase.Platform.Reminders.Requests.Reminder;
using UniConnect.Chats.Packets;
using Newtonsoft.Json;

namespace UniConnect.Chats.Managers
{
  /// <summary>
  /// Service class behind IChatManager, relying on BaseManager for the two repositories and the
  /// generic single, list and DataTable queries.
  /// </summary>
  public class ChatManager : BaseManager, IChatManager
  {
    #region Chat Group methods
    /// <summary>
    /// Returns the private group between two users, matched in either order, and creates it when
    /// none exists. A new group gets IsPrivate true and a recipient row for each user. The returned
    /// object is the group as SaveChatGroupAsync re-reads it, wrapped in a success response with
    /// count 1.
    /// </summary>
    public async Task<SelectResponse<ChatGroup>> GetOrCreateChatGroupAsync(ActionRequest request, long recipient1, long recipient2)
    {
      SelectRequest srequest = SelectRequest.FromRequest(request);
      // The two-recipient lookup matches both orderings, so asking for (5, 9) also finds a group
      // stored as (9, 5), and no second group is created for the reversed pair.
      SelectResponse<ChatGroup> groupInfo = await GetChatGroupAsync(srequest, recipient1, recipient2);

      if (groupInfo.Result is null)
      {
        // SaveChatGroupAsync opens its own transaction scope, which joins this one. The
        // StartedLocal check means only the outermost caller commits.
        using (RequestTransaction requestTrans = await request.BeginTransactionAsync())
        {
          Requests.ChatGroup req = new Requests.ChatGroup
          {
            Recipient1 = recipient1,
            Recipient2 = recipient2,
            IsPrivate = true
          };

          // Listing both users makes SaveChatGroupAsync write a membership row for each. Whichever
          // of them is the calling identity is marked admin there.
          req.Users = new List<Requests.ChatRecipient>
                      {
                            new Requests.ChatRecipient
                            {
                              RecipientId = recipient1
                            },
                            new Requests.ChatRecipient
                            {
                              RecipientId = recipient2 
                            }
                      };
          var result = await SaveChatGroupAsync(request, req);

          if (requestTrans.StartedLocal) await request.CommitTransactionAsync();

          return SelectResponse<ChatGroup>.CreateSuccessResponse("Chat Group Created !", result.Result, 1);
        }
      }
      return groupInfo;
    }

    /// <summary>
    /// Inserts or updates a group keyed by obj.ChatGroupId, then writes a recipient row for each
    /// entry in obj.Users. A zero or unknown id produces a new entity. This method sets PhotoUrl
    /// only when creating. LastMessage and MessageLastUpdatedDate are overwritten only when the
    /// request supplies non-empty values. Name, privacy, status and both recipients are overwritten
    /// every time.
    /// </summary>
    public async Task<ActionResponse<ChatGroup>> SaveChatGroupAsync(ActionRequest request, Requests.ChatGroup obj)
    {
      using (RequestTransaction requestTrans = await request.BeginTransactionAsync())
      {

        SelectRequest srequest = SelectRequest.FromRequest(request);
        ChatGroupEntity chatGroupEntity = await _repository.GetAsync<ChatGroupEntity>(srequest, obj.ChatGroupId);
        if (chatGroupEntity is null)
        {
          // New groups are stamped with the UTC time in zero-padded year-first form. That is the
          // same string format UpdateLastMessageAsync and UpdateLastMessagedDateAsync write, and
          // in it text order matches time order.
          chatGroupEntity = new ChatGroupEntity
          {
            __IsNewEntity = true,
            MessageLastUpdatedDate = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss"),
            PhotoUrl = obj.PhotoUrl
          };
        }
        chatGroupEntity.GroupName = obj.GroupName;
        chatGroupEntity.IsPrivate = obj.IsPrivate;
        if (!string.IsNullOrEmpty(obj.LastMessage))
          chatGroupEntity.LastMessage = obj.LastMessage;
        chatGroupEntity.statusid = obj.StatusId;
        chatGroupEntity.Recipient1 = obj.Recipient1;
        chatGroupEntity.Recipient2 = obj.Recipient2;
        if (!string.IsNullOrEmpty(obj.MessageLastUpdatedDate))
          chatGroupEntity.MessageLastUpdatedDate = obj.MessageLastUpdatedDate;
        ActionResponse<ChatGroupEntity> res = await _repository.SaveAsync(request, chatGroupEntity);

        // The saved entity replaces the local one so that __Id holds the key assigned on insert,
        // which the re-read below depends on.
        chatGroupEntity = res.Result;

        // The group is re-read so the response and the recipient rows use the stored ChatGroupId.
        // Members are written only when that read returns a row with a non-zero id.
        SelectResponse<ChatGroup> response = await GetChatGroupAsync(srequest, chatGroupEntity.__Id);
        if (response.Result != null && response.Result.ChatGroupId != 0)
        {
          foreach (Requests.ChatRecipient userreq in obj.Users)
          {
            // The calling user's own membership is flagged admin, which makes the creator of a
            // group its admin. Other entries keep whatever IsAdmin value the request carried.
            if (request.Identity.UserId == userreq.RecipientId)
            {
              userreq.IsAdmin = true;
            }
            userreq.ChatGroupId = response.Result.ChatGroupId;
            // SaveChatRecipientAsync upserts on the (RecipientId, ChatGroupId) pair, so saving an
            // existing group again updates its members instead of adding duplicates.
            await SaveChatRecipientAsync(request, userreq);
          }
        }
        if (requestTrans.StartedLocal) await request.CommitTransactionAsync();
        return ActionResponse<ChatGroup>.CreateSuccessResponse("ChatGroup saved", response.Result);
      }
    }
    /// <summary>
    /// Finds one group by id. Like most lookups here, it ANDs its condition onto any filter already
    /// on the request and stores the result back into the request. A request reused for a second
    /// lookup therefore carries both conditions.
    /// </summary>
    public async Task<SelectResponse<ChatGroup>> GetChatGroupAsync(SelectRequest request, long ChatGroupId)
    {
      Exp exp = Exp.Eq(ChatGroup.Property.ChatGroupId.ToString(), ChatGroupId);
      exp = request.Filter() is null ? exp : request.Filter() & exp;
      request.Filter(exp);

      return await GetSingleAsync<ChatGroup>(request);
    }

    /// <summary>
    /// Replaces a group's photo URL and returns the refreshed group. On a save error it rolls back,
    /// but only when this call started the transaction, and returns a "failed" error.
    /// </summary>
    public async Task<ActionResponse<ChatGroup>> ChangeProfileImageAsync(ActionRequest request, long chatGroupId, string photoUrl)
    {
      using (RequestTransaction requestTrans = await request.BeginTransactionAsync())
      {

        SelectRequest srequest = SelectRequest.FromRequest(request);
        ChatGroupEntity chatGroupEntity = await _repository.GetAsync<ChatGroupEntity>(srequest, chatGroupId);
        chatGroupEntity.PhotoUrl = photoUrl;
        ActionResponse<ChatGroupEntity> resl = await _repository.SaveAsync(request, chatGroupEntity);
        if (resl.Status == ResponseStatus.Error)
        {
          if (requestTrans.StartedLocal) await request.RollbackTransactionAsync();
          return ActionResponse<ChatGroup>.CreateErrorResponse("", "failed");
        }
        // The re-read happens before the commit, inside the same transaction, so it already sees
        // the new PhotoUrl.
        var res = await GetChatGroupAsync(srequest, chatGroupId);
        if (requestTrans.StartedLocal) await request.CommitTransactionAsync();
        return ActionResponse<ChatGroup>.CreateSuccessResponse("", res.Result);
      }
    }
    /// <summary>
    /// Looks up a group by exact GroupName equality, combined with any existing filter.
    /// </summary>
    public async Task<SelectResponse<ChatGroup>> GetChatGroupAsync(SelectRequest request, string GroupName)
    {
      Exp exp = Exp.Eq(ChatGroup.Property.GroupName.ToString(), GroupName);
      exp = request.Filter() is null ? exp : request.Filter() & exp;
      request.Filter(exp);

      return await GetSingleAsync<ChatGroup>(request);
    }

    /// <summary>
    /// Lists only non-private (named) groups, combined with any existing filter on the request.
    /// </summary>
    public async Task<SelectResponse<List<ChatGroup>>> GetChatGroupsAsync(SelectRequest request)
    {
      Exp exp = Exp.Eq(ChatGroup.Property.IsPrivate.ToString(), false);
      exp = request.Filter() is null ? exp : request.Filter() & exp;
      request.Filter(exp);

      return await GetListAsync<ChatGroup>(request);
    }

    /// <summary>
    /// Lists only private groups. IsNewGroupAsync scans this list to find an existing pair.
    /// </summary>
    public async Task<SelectResponse<List<ChatGroup>>> GetPrivateChatGroupsAsync(SelectRequest request)
    {
      Exp exp = Exp.Eq(ChatGroup.Property.IsPrivate.ToString(), true);
      exp = request.Filter() is null ? exp : request.Filter() & exp;
      request.Filter(exp);

      return await GetListAsync<ChatGroup>(request);
    }

    /// <summary>
    /// Returns the id of a private group whose two recipients match the requested pair in either
    /// order, or 0 when none matches. The match is done in memory over every private group the
    /// request can see. If several match, the last one in list order wins, because the loop does
    /// not stop at the first hit. For example, a request for (5, 9) matches a stored (9, 5).
    /// </summary>
    public async Task<long> IsNewGroupAsync(ActionRequest request, Requests.ChatGroup group)
    {
      // A bare request carrying only the identity is built here, so no earlier filter or
      // transaction is carried into the private-group query.
      var srequest = new SelectRequest()
      {
        Identity = request.Identity
      };
      long groupId = 0;

      var groups = await GetPrivateChatGroupsAsync(srequest);
      if (groups != null)
      {
        foreach (ChatGroup groupdata in groups.Result)
        {
          if ((groupdata.Recipient1 == group.Recipient1 || groupdata.Recipient1 == group.Recipient2) && (groupdata.Recipient2 == group.Recipient1 || groupdata.Recipient2 == group.Recipient2)) groupId = groupdata.ChatGroupId;
        }
      }

      return groupId;
    }

    /// <summary>
    /// Sets a group's preview text and bumps its MessageLastUpdatedDate. An unknown group id
    /// creates a new group row holding only these two values. The text is trimmed first, so padded
    /// input such as "  *hi*  " is still recognised as wrapped.
    /// </summary>
    public async Task<ActionResponse> UpdateLastMessageAsync(ActionRequest request, long chatGroupId, string message)
    {

      using (RequestTransaction requestTrans = await request.BeginTransactionAsync())
      {

        SelectRequest srequest = SelectRequest.FromRequest(request);

        ChatGroupEntity? chatEntity = await _repository.GetAsync<ChatGroupEntity>(srequest, chatGroupId);

        if (chatEntity is null)
        {
          chatEntity = new ChatGroupEntity
          {
            __IsNewEntity = true
          };
        }

        message = message.Trim();
        // When the text starts and ends with the same marker, *, _ or ~, every occurrence of that
        // character becomes a space, not just the outer pair. For example, "*hi*" becomes " hi "
        // and "*a*b*" becomes " a b ". Only the first marker that matches is handled, and the
        // result is not trimmed again.
        if (message.StartsWith('*') && message.EndsWith('*'))
        {
          message = message.Replace('*', ' ');
        }
        else if (message.StartsWith('_') && message.EndsWith('_'))
        {
          message = message.Replace('_', ' ');
        }
        else if (message.StartsWith('~') && message.EndsWith('~'))
        {
          message = message.Replace('~', ' ');
        }
        chatEntity.LastMessage = message;
        chatEntity.MessageLastUpdatedDate = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
        await _repository.SaveAsync(request, chatEntity);

        if (requestTrans.StartedLocal) await request.CommitTransactionAsync();
      }
      return ActionResponse.CreateSuccessResponse("updated");
    }

    /// <summary>
    /// Renames a group and returns the refreshed group. A missing group rolls back (when started
    /// locally) with "no record found", and a failed save rolls back with "failed".
    /// </summary>
    public async Task<ActionResponse<ChatGroup>> ChangeGroupNameAsync(ActionRequest request, long chatGroupId, string groupName)
    {
      using (RequestTransaction requestTrans = await request.BeginTransactionAsync())
      {
        SelectRequest srequest = SelectRequest.FromRequest(request);
        ChatGroupEntity res = await _repository.GetAsync<ChatGroupEntity>(srequest, chatGroupId);

        if (res != null)
        {
          res.GroupName = groupName;
          ActionResponse<ChatGroupEntity> result = await _repository.SaveAsync(request, res);
          if (result.Status == ResponseStatus.Error)
          {
            if (requestTrans.StartedLocal) await request.RollbackTransactionAsync();
            return ActionResponse<ChatGroup>.CreateErrorResponse("", "failed");
          }
          SelectResponse<ChatGroup> groupinfo = await GetChatGroupAsync(srequest, chatGroupId);
          if (requestTrans.StartedLocal) await request.CommitTransactionAsync();
          return ActionResponse<ChatGroup>.CreateSuccessResponse("sucess", groupinfo.Result);
        }
        if (requestTrans.StartedLocal) await request.RollbackTransactionAsync();
        return ActionResponse<ChatGroup>.CreateErrorResponse("", "no record found");
      }
    }

    /// <summary>
    /// Named groups (isprivate false) are found by groupname, and a missing one becomes an error
    /// response. Private groups are matched on the recipient pair in either order. Unlike most
    /// lookups, the private branch replaces any existing filter on the request instead of ANDing
    /// with it.
    /// </summary>
    public async Task<SelectResponse<ChatGroup>> GetChatGroupAsync(SelectRequest request, long Recipient1, long Recipient2, bool isprivate, string groupname)
    {
      if (!isprivate)
      {
        SelectResponse<ChatGroup> chatgroupinfo = await GetChatGroupAsync(request, groupname);
        if (chatgroupinfo.Result != null)
        {
          return chatgroupinfo;
        }
        else
        {
          return SelectResponse<ChatGroup>.CreateErrorResponse("No Group Exists", chatgroupinfo.Errors);
        }
      }

      Exp exp1 = Exp.Eq(ChatGroup.Property.Recipient1.ToString(), Recipient1, "Recipient1_1");
      exp1 &= Exp.Eq(ChatGroup.Property.Recipient2.ToString(), Recipient2, "Recipient2_1");

      Exp exp2 = Exp.Eq(ChatGroup.Property.Recipient2.ToString(), Recipient1, "Recipient2_2");
      exp2 &= Exp.Eq(ChatGroup.Property.Recipient1.ToString(), Recipient2, "Recipient1_2");

      // ORing the two orderings makes (Recipient1, Recipient2) = (5, 9) match a row stored as 5/9
      // or as 9/5. The four comparisons carry distinct name strings even where they test the same
      // column.
      Exp finalexp = exp1 | exp2;
      request.Filter(finalexp);

      return await GetSingleAsync<ChatGroup>(request);
    }

    /// <summary>
    /// Pair lookup used by GetOrCreateChatGroupAsync. It uses the same either-order match and also
    /// overwrites any prior filter on the request.
    /// </summary>
    public async Task<SelectResponse<ChatGroup>> GetChatGroupAsync(SelectRequest request, long Recipient1, long Recipient2)
    {
      Exp exp1 = Exp.Eq(ChatGroup.Property.Recipient1.ToString(), Recipient1, "Recipient1_1");
      exp1 &= Exp.Eq(ChatGroup.Property.Recipient2.ToString(), Recipient2, "Recipient2_1");

      Exp exp2 = Exp.Eq(ChatGroup.Property.Recipient2.ToString(), Recipient1, "Recipient2_2");
      exp2 &= Exp.Eq(ChatGroup.Property.Recipient1.ToString(), Recipient2, "Recipient1_2");

      Exp finalexp = exp1 | exp2;
      request.Filter(finalexp);

      return await GetSingleAsync<ChatGroup>(request);
    }

    /// <summary>
    /// Touches only MessageLastUpdatedDate, leaving the preview text alone. An unknown id creates a
    /// group row holding just that timestamp.
    /// </summary>
    public async Task<ActionResponse> UpdateLastMessagedDateAsync(ActionRequest request, long chatGroupId)
    {

      using (RequestTransaction requestTrans = await request.BeginTransactionAsync())
      {

        SelectRequest srequest = SelectRequest.FromRequest(request);

        ChatGroupEntity chatEntity = await _repository.GetAsync<ChatGroupEntity>(srequest, chatGroupId);

        if (chatEntity is null)
        {
          chatEntity = new ChatGroupEntity
          {
            __IsNewEntity = true
          };
        }

        chatEntity.MessageLastUpdatedDate = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
        await _repository.SaveAsync(request, chatEntity);

        if (requestTrans.StartedLocal) await request.CommitTransactionAsync();
      }
      return ActionResponse.CreateSuccessResponse("updated");
    }
    /// <summary>
    /// Returns the ChatGroupId of a membership row for RecipientId whose CreatedBy is either
    /// CreatedBy or RecipientId itself, or 0 when no row matches. When several rows qualify, the
    /// group comes from whichever single row GetSingleAsync returns.
    /// </summary>
    public async Task<long> GetChatGroupIdAsync(SelectRequest request, long RecipientId, long CreatedBy)
    {
      Exp exp = Exp.Eq(ChatRecipient.Property.RecipientId.ToString(), RecipientId);
      exp &= Exp.In(ChatRecipient.Property.CreatedBy.ToString(), new long[] { CreatedBy, RecipientId });

      exp = request.Filter() is null ? exp : request.Filter() & exp;
      request.Filter(exp);

      SelectResponse<ChatRecipient> Info = await GetSingleAsync<ChatRecipient>(request);

      if (Info.Result is null)
        return 0;

      return Info.Result.ChatGroupId;
    }
    #endregion


    #region ChatMessage Methods

    /// <summary>
    /// Forwards each listed message id to each recipient entry. An entry must hold "contactId" and
    /// "chatGroupId" keys, and a missing key makes the indexer throw KeyNotFoundException. Every
    /// (entry, message) pair becomes a new message from the caller through SaveChatAsync, and ids
    /// that no longer resolve are skipped. For example, 2 entries and 3 messages mean up to 6 saves
    /// but at most 2 returned contacts, one per group, each holding the text of its first forwarded
    /// message.
    /// </summary>
    public async Task<ActionResponse<List<ChatContact>>> MultipleForwardAsync(ActionRequest request, List<Dictionary<string, object>> recipients, List<string> messages)
    {
      List<ChatContact> list = new List<ChatContact>();
      foreach (var ids in recipients)
      {

        foreach (var chatid in messages)
        {
          // A fresh request is built for each lookup because GetChatAsync adds its ChatId
          // condition to the request's filter. Reusing one request would AND several ChatIds
          // together.
          SelectResponse<Chat> chatInfo = await GetChatAsync(SelectRequest.FromRequest(request), chatid);
          if (chatInfo.Result is null)
          {
            continue;
          }
          else
          {

            Requests.Chat req = new Requests.Chat();
            req.FileName = chatInfo.Result.FileName;
            req.FilePath = chatInfo.Result.FilePath;
            req.FileType = chatInfo.Result.FileType;
            req.FromUserId = request.Identity.UserId;
            // The values go through ToString before conversion, so numbers, numeric strings and
            // JSON tokens from the deserialized body all convert the same way.
            req.ToUserId = Convert.ToInt64(ids["contactId"].ToString());
            req.ChatGroupId = Convert.ToInt64(ids["chatGroupId"].ToString());
            // For file messages the file name becomes the text, so recipient previews and
            // notifications show the name instead of the original text.
            if (chatInfo.Result.FilePath is not null)
            {
              req.Message = chatInfo.Result.FileName;
            }
            else
            {
              req.Message = chatInfo.Result.Message;
            }
            req.MessageType = chatInfo.Result.MessageType;
            ActionResponse<Chat> res = await SaveChatAsync(request, req);

            // The dedupe uses the group of the saved message, so only the first forwarded message
            // per group supplies the LastMessage of the returned contact.
            bool iscontains = list.Any(x => x.ChatGroupId == res.Result.ChatGroupId);
            ChatContact obj = new ChatContact()
            {
              ChatGroupId = req.ChatGroupId,
              ContactId = req.ToUserId,
              LastMessage = req.Message
            };
            if (!iscontains)
            {
              list.Add(obj);
            }
            
          }
        }
      }
      ActionResponse<List<ChatContact>> response = new ActionResponse<List<ChatContact>>();
     
      response.Message = "saved";
      response.Result = list;
      return response;
    }

    /// <summary>
    /// Creates or updates a message. A ChatGroupId of 0 first resolves or creates the private group
    /// between FromUserId and ToUserId. A null or empty ChatId creates a new message, which also
    /// records the sender's name and which members were blocked at that moment. After the save
    /// commits, new messages whose GroupMessageType is 0 trigger notifications and preview updates
    /// for the other members. Edits, meaning requests that carry a ChatId, skip both steps.
    /// </summary>
    public async Task<ActionResponse<Chat>> SaveChatAsync(ActionRequest request, Requests.Chat obj)
    {
      using (RequestTransaction requestTrans = await request.BeginTransactionAsync())
      {
        ChatGroup groupInfo = new ChatGroup();
        ChatEntity chatEntity = null;
        SelectRequest srequest = SelectRequest.FromRequest(request);
        if (obj.ChatGroupId == 0)
        {
          var info = await GetOrCreateChatGroupAsync(request, obj.FromUserId, obj.ToUserId);
          groupInfo = info.Result;
          if (groupInfo != null) obj.ChatGroupId = groupInfo.ChatGroupId;
        }

        // The member list is read before saving. It supplies the blocked snapshot, the
        // notification targets and the preview update targets.
        SelectResponse<List<ChatRecipient>> chatrecipients = await GetChatRecipientsbyChatGroupIdAsync(srequest, obj.ChatGroupId);
        if (!string.IsNullOrEmpty(obj.ChatId)) chatEntity = await _nsRepository.GetAsync<ChatEntity>(srequest, obj.ChatId);

        if (chatEntity is null)
        {
          chatEntity = new ChatEntity
          {
            __IsNewEntity = true
          };

          //Set Blocked Contacts
          List<long> leftContacts = chatrecipients.Result.Where(x => x.IsBlock).Select(x => x.RecipientId).ToList();
          // The snapshot is the blocked members' ids joined with '|', for example "7|12". Readers
          // split on '|' to hide the message from exactly these users, even if they unblock later.
          chatEntity.BlockedContacts = string.Join('|', leftContacts);

          //Set FromUsername
          chatEntity.FromUserName = request.Identity.Name;
        }

        chatEntity.ChatGroupId = obj.ChatGroupId;
        chatEntity.MessageDeliveredDate = obj.MessageDeliveredDate;
        chatEntity.MessageReadDate = obj.MessageReadDate;
        chatEntity.MessageStatusId = obj.MessageStatusId;
        chatEntity.FromUserId = obj.FromUserId;
        chatEntity.ToUserId = obj.ToUserId;
        chatEntity.FileType = obj.FileType;
        chatEntity.FilePath = obj.FilePath;
        chatEntity.FileName = obj.FileName;
        chatEntity.CommentChatId = obj.CommentChatId;
        chatEntity.MessageType = obj.MessageType;

        // New messages (null ChatId) are stamped with the current UTC time. Updates keep the
        // MessageSentDate sent by the client.
        chatEntity.MessageSentDate = obj.ChatId is null ? DateTime.UtcNow : obj.MessageSentDate;
        chatEntity.Users = obj.Users;
        chatEntity.RecievedUsers = obj.RecievedUsers;
        chatEntity.ReadUsers = obj.ReadUsers;
        chatEntity.Message = obj.Message;
        chatEntity.ClearChatFor = obj.ClearChatFor;
        chatEntity.IsDelete = obj.IsDelete;
        chatEntity.IsEdit = obj.IsEdit;
        chatEntity.DeliveredBy = obj.DeliveredBy;
        chatEntity.ReadBy = obj.ReadBy;
        chatEntity.GroupMessageType = obj.GroupMessageType;
        chatEntity.LastSeen = obj.LastSeen;
        chatEntity.QuotedMessage = obj.QuotedMessage;
        chatEntity.TempId = obj.TempId;
        if (!string.IsNullOrEmpty(obj.Message))
        {
          string uriName = obj.Message;
          // Text that parses as a single absolute URI with an http or https scheme overrides the
          // requested MessageType with Url. Any other text keeps the type from the request.
          bool result = Uri.TryCreate(uriName, UriKind.Absolute, out Uri uriResult) && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
          if (result)
          {
            chatEntity.MessageType = (int)MessageType.Url;
          }
          chatEntity.Message = Encrypt(obj.Message);
        }

        var data = await _nsRepository.SaveAsync(request, chatEntity);
        // The commit comes before notifications and preview updates, so a failure in those later
        // steps does not undo a message this call committed.
        if (requestTrans.StartedLocal) await request.CommitTransactionAsync();

        string remindermessage = obj.Message;
        // The stored message is re-read through the Chat view so the caller receives the persisted
        // values and the assigned ChatId.
        SelectResponse<Chat> chatInfo = await GetChatAsync(srequest, chatEntity.ChatId);

        if (obj.ChatId is null)
        {
          // GroupMessageType 0 marks an ordinary sent message, the value the unread query also
          // labels "send Message". Other values are saved but announce nothing.
          if (obj.GroupMessageType == 0)
          {
            string lastmessage = obj.Message;
            if (obj.FilePath is not null)
            {
              // For files, the notification text is the MIME type's first part in upper case plus
              // at most 10 characters of the file name. For example, "image/png" with
              // "holiday_photo.png" gives "IMAGE holiday_ph". The preview shows the full file
              // name, or just "IMAGE" when there is no name.
              remindermessage = obj.FileType.Split('/', StringSplitOptions.None)[0].ToUpper();
              if (string.IsNullOrEmpty(obj.FileName))
              {
                lastmessage = remindermessage;
              }
              else
              {
                lastmessage = obj.FileName;
                int length = (obj.FileName.Length > 10) ? 10 : obj.FileName.Length;
                remindermessage = remindermessage + " " + obj.FileName.Substring(0, length);
              }
            }
            await SendPushNotificationAsync(srequest, chatrecipients.Result, chatEntity, remindermessage);
            await updatelastmessgeAsync(srequest, lastmessage, chatrecipients.Result);
          }
        }
        return ActionResponse<Chat>.CreateSuccessResponse("Chat saved", chatInfo.Result);
      }
    }

    /// <summary>
    /// Notifies every member who is not blocked and is not the sender. Unmuted members get a
    /// reminder through the resolved IReminderManager. Muted members get no reminder, only an
    /// "updatechatcount" hub call carrying their id. The subject is the sender's name, followed by
    /// " in &lt;group&gt;" when the first member row carries a GroupName.
    /// </summary>
    private async Task SendPushNotificationAsync(SelectRequest srequest, List<ChatRecipient> chatRecipients, ChatEntity chatEntity, string remindermessage)
    {
      ActionRequest actionrequest = ActionRequest.FromRequest(srequest);

      if (chatRecipients != null && chatRecipients.Count > 0)
      {
        string subject = srequest.Identity.Name;
        if (!string.IsNullOrEmpty(chatRecipients[0].GroupName))
        {
          subject = subject + " in " + chatRecipients[0].GroupName;
        }
        foreach (ChatRecipient chatrecipient in chatRecipients)
        {
          if (!chatrecipient.IsBlock)
          {
            if (chatrecipient.RecipientId != chatEntity.FromUserId)
            {
              if (!chatrecipient.IsMute)
              {
                #region Send Push Notificaiton ,  Reminders
                IReminderManager remindermanager = DependencyConfig.Resolve<IReminderManager>();
                RedirectOptions redirectobj = new RedirectOptions();
                redirectobj.RefId = chatEntity.ChatGroupId;
                // RefId points the reminder at the group, and commas in the text are replaced with
                // spaces before sending.
                Reminder reminderobj = new Reminder
                {
                  FromUserId = srequest.Identity.UserId,
                  ToUserId = chatrecipient.RecipientId,
                  Subject = subject,
                  Message = remindermessage.Replace(",", " "),
                  ReminderTypeId = 8,
                  RedirectOptions = redirectobj
                };

                await remindermanager.SendReminderAsync(actionrequest, reminderobj);
                #endregion
              }
              else
              {
                #region Update Chat Count for all Connection Ids

                // The configured "currenturl" value is joined directly to "chathub", so it has to
                // end with its own path separator for the hub address to be correct.
                string huburl = ConfigurationRegistry.Configuration["currenturl"] + "chathub";
                HubConnection hubConnection = HubHelper.GetHubConnection(huburl);
                hubConnection.InvokeAsync("updatechatcount", chatrecipient.RecipientId);

                #endregion

              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Lists non-text messages of a group that are ordinary sent messages (GroupMessageType 0). The
    /// database returns all of them, and visibility is then decided in memory. Messages nobody has
    /// cleared are kept unless deleted. Messages someone cleared are kept when the caller is not in
    /// ClearChatFor and is not in the blocked snapshot. For example, with ClearChatFor "5,9", user
    /// 9 no longer sees the item.
    /// </summary>
    public async Task<SelectResponse<List<Chat>>> GetMediaAsync(SelectRequest request, long chatgroupId)
    {
      List<Chat> media = new List<Chat>();
      Exp exp1 = Exp.Eq(Chat.Property.ChatGroupId.ToString(), chatgroupId);
      Exp exp2 = !Exp.Eq(Chat.Property.MessageType.ToString(), (int)MessageType.Text);
      Exp exp3 = Exp.Eq(Chat.Property.GroupMessageType.ToString(), 0);
      Exp exp = exp1 & exp2 & exp3;

      request.Filter(exp);
      SelectResponse<List<Chat>> data = await GetListAsync<Chat>(request);

      if (data.Result != null && data.Result.Count > 0)
      {
        media = data.Result.Where(x => x.ClearChatFor == null && !x.IsDelete).ToList();
        var chatlist2 = data.Result.Where(x => x.ClearChatFor != null && !x.ClearChatFor.Split(',').Contains(request.Identity.UserId.ToString()) && (x.BlockedContacts is null || !x.BlockedContacts.Split('|').Contains(request.Identity.UserId.ToString()))).ToList();
        media.AddRange(chatlist2);
      }

      return new SelectResponse<List<Chat>> { Result = media };
    }

    /// <summary>
    /// Returns the newest message the caller can still see. Visible means not cleared by the
    /// caller, GroupMessageType 0, and not hidden by the blocked snapshot. Messages deleted for
    /// everyone stay in the candidate list. When nothing qualifies, the result is an empty Chat
    /// rather than null, with a null ChatId and a default MessageSentDate, and callers test those
    /// fields.
    /// </summary>
    public async Task<SelectResponse<Chat>> GetLastMessageAsync(SelectRequest srequest, long chatgroupid)
    {
      SelectResponse<List<Chat>> chatsinfo = await GetChatsByGroupIdAsync(srequest, chatgroupid);
      List<Chat> chats = chatsinfo.Result;
      Chat lastmessage = new Chat();
      if (chats != null && chats.Count > 0)
      {
        List<Chat> chatlist1 = chats.Where(x => x.ClearChatFor == null).ToList();
        var chatlist2 = chats.Where(x => x.ClearChatFor != null && !x.ClearChatFor.Split(',').Contains(srequest.Identity.UserId.ToString()));
        chatlist1.AddRange(chatlist2);
        chatlist1 = chatlist1.Where(x => x.GroupMessageType == 0).ToList();
        chatlist1 = chatlist1.Where(x => x.BlockedContacts is null || !x.BlockedContacts.Split('|').Contains(srequest.Identity.UserId.ToString())).ToList();
        // Sorting ascending by MessageSentDate puts the newest message last. The sort is stable,
        // so equal timestamps keep the order in which they were fetched.
        chats = chatlist1.OrderBy(x => x.MessageSentDate).ToList();
        if (chats.Count > 0)
        {
          lastmessage = chats[chats.Count - 1];
        }
      }
      return new SelectResponse<Chat>() { Result = lastmessage };
    }

    /// <summary>
    /// Gives the newest visible message's send time as "MM-dd-yyyy HH:mm:ss", a different layout
    /// from the year-first strings stored on groups. Returns an empty string when
    /// GetLastMessageAsync finds nothing.
    /// </summary>
    public async Task<string> GetMessageLastUpdatedDateAsync(SelectRequest srequest, long chatgroupid)
    {
      string lastRecordDate = "";
      SelectResponse<Chat> lastrecord = await GetLastMessageAsync(srequest, chatgroupid);
      if (lastrecord.Result != null && lastrecord.Result.MessageSentDate != default)
        lastRecordDate = lastrecord.Result.MessageSentDate.ToString("MM-dd-yyyy HH:mm:ss");

      return lastRecordDate;
    }

    /// <summary>
    /// Rewrites the preview text on every member row except the caller's own row and rows marked
    /// blocked. Returns the last row saved, or an empty ChatRecipient when none qualified.
    /// </summary>
    public async Task<ActionResponse> updatelastmessgeAsync(SelectRequest request, string lastmessage, List<ChatRecipient> chatRecipients)
    {
      ChatRecipient result = new ChatRecipient();
      ActionRequest arequest = ActionRequest.FromRequest(request);
      if (chatRecipients != null && chatRecipients.Count > 0)
      {
        foreach (ChatRecipient recipient in chatRecipients)
        {
          if (recipient.RecipientId != request.Identity.UserId && !recipient.IsBlock)
          {
            // SaveChatRecipientAsync overwrites each column it maps from the request, so every
            // current value is copied here. Otherwise it would be reset while only the preview
            // changes.
            Requests.ChatRecipient chatrecipient = new Requests.ChatRecipient();
            chatrecipient.ChatGroupId = recipient.ChatGroupId;
            chatrecipient.ChatRecipientId = recipient.ChatRecipientId;
            chatrecipient.RecipientId = recipient.RecipientId;
            chatrecipient.LastSeen = recipient.LastSeen;
            chatrecipient.StatusId = recipient.StatusId;
            chatrecipient.IsAdmin = recipient.IsAdmin;
            chatrecipient.UserStatusId = recipient.UserStatusId;
            chatrecipient.Lastmessage = lastmessage;
            chatrecipient.IsMute = recipient.IsMute;
            chatrecipient.DraftMessage = recipient.DraftMessage;
            chatrecipient.IsBlock = recipient.IsBlock;
            var info = await SaveChatRecipientAsync(arequest, chatrecipient);
            result = info.Result;
          }
        }
      }
      return new ActionResponse { Message = "saved", Result = result };
    }
    /// <summary>
    /// Hides one message for one user by adding fromUserId to the comma-joined ClearChatFor. The
    /// duplicate check compares against the whole string only. For example, "5" plus user 5 stays
    /// "5", but "5,9" plus user 5 becomes "5,9,5". Readers test membership with Split and Contains,
    /// so a repeated id does not change visibility.
    /// </summary>
    public async Task<ActionResponse<Chat>> DeleteMessageAsync(ActionRequest request, string chatId, long fromUserId)
    {
      using (RequestTransaction requestTrans = await request.BeginTransactionAsync())
      {
        SelectRequest srequest = SelectRequest.FromRequest(request);
        ChatEntity chatEntity = await _nsRepository.GetAsync<ChatEntity>(srequest, chatId);
        if (chatEntity.ClearChatFor == null)
        {
          chatEntity.ClearChatFor = fromUserId.ToString();
        }
        else
        {
          if (chatEntity.ClearChatFor != fromUserId.ToString())
            chatEntity.ClearChatFor = chatEntity.ClearChatFor + "," + fromUserId.ToString();
        }
        ActionResponse<ChatEntity> res = await _nsRepository.SaveAsync(request, chatEntity);
        SelectResponse<Chat> chatInfo = await GetChatAsync(srequest, chatEntity.ChatId);

        if (requestTrans.StartedLocal) await request.CommitTransactionAsync();

        return ActionResponse<Chat>.CreateSuccessResponse("Message Deleted Sucessfully", chatInfo.Result);
      };
    }

    /// <summary>
    /// Deletes a message for everyone by setting IsDelete and blanking the text, the file fields,
    /// the quote and the delivery and read dates. When the message is the caller's current last
    /// visible message, each member except its sender gets "This message was deleted" as preview
    /// text.
    /// </summary>
    public async Task<ActionResponse<Chat>> DeleteForEveryOneAsync(ActionRequest request, string chatId)
    {
      using (RequestTransaction requestTrans = await request.BeginTransactionAsync())
      {
        SelectRequest srequest = SelectRequest.FromRequest(request);
        ChatEntity chatentity = await _nsRepository.GetAsync<ChatEntity>(srequest, chatId);
        chatentity.IsDelete = true;
        chatentity.Message = "";
        chatentity.FileName = null;
        chatentity.FilePath = null;
        chatentity.FileType = null;
        chatentity.QuotedMessage = null;
        chatentity.MessageDeliveredDate = null;
        chatentity.MessageReadDate = null;

        // The last message is read before the blanked entity is saved, so it can still be the
        // message being deleted. The comparison follows the caller's own visibility rules.
        SelectResponse<Chat> lastMessage = await GetLastMessageAsync(srequest, chatentity.ChatGroupId);
        if (lastMessage.Result.ChatId == chatId)
        {
          SelectResponse<List<ChatRecipient>> Chatrecipients = await GetChatRecipientsbyChatGroupIdAsync(srequest, chatentity.ChatGroupId);
          for (int i = 0; i < Chatrecipients.Result.Count; i++)
          {
            if (Chatrecipients.Result[i].RecipientId != lastMessage.Result.FromUserId)
            {
              ChatRecipientEntity chatRecipientEntity = await _repository.GetAsync<ChatRecipientEntity>(srequest, Chatrecipients.Result[i].ChatRecipientId);
              chatRecipientEntity.LastMessage = "This message was deleted";
              var response = await _repository.SaveAsync(request, chatRecipientEntity);
              chatRecipientEntity = response.Result;
            }
          }
        }

        ActionResponse<ChatEntity> res = await _nsRepository.SaveAsync(request, chatentity);
        SelectResponse<Chat> chatInfo = await GetChatAsync(srequest, chatentity.ChatId);
        if (requestTrans.StartedLocal) await request.CommitTransactionAsync();

        return ActionResponse<Chat>.CreateSuccessResponse("Message Deleted Sucessfully", chatInfo.Result);
      }
    }

    /// <summary>
    /// Replaces a message's text and sets IsEdit. When the edited message sits at index 0 of the
    /// list GetChatsByGroupIdAsync returns for its group, every member row's preview, including the
    /// sender's, takes the new text.
    /// </summary>
    public async Task<ActionResponse<Chat>> EditMessageAsync(ActionRequest request, string chatId, string message)
    {
      using (RequestTransaction requestTrans = await request.BeginTransactionAsync())
      {
        SelectRequest srequest = SelectRequest.FromRequest(request);
        ChatEntity chatentity = await _nsRepository.GetAsync<ChatEntity>(srequest, chatId);
        chatentity.Message = message;
        chatentity.IsEdit = true;
        SelectResponse<List<Chat>> chatlistarray = await GetChatsByGroupIdAsync(srequest, chatentity.ChatGroupId);

        int index = chatlistarray.Result.FindIndex(c => c.ChatId == chatId);
        if (index == 0)
        {
          Chat lastChat = chatlistarray.Result[index];
          SelectResponse<List<ChatRecipient>> Chatrecipients = await GetChatRecipientsbyChatGroupIdAsync(srequest, lastChat.ChatGroupId);
          for (int i = 0; i < Chatrecipients.Result.Count; i++)
          {
            if (Chatrecipients.Result[i].ChatGroupId == lastChat.ChatGroupId)
            {
              long ChatRecipientId = Chatrecipients.Result[i].ChatRecipientId;
              // The member row is loaded as an entity and saved directly, which changes
              // LastMessage while the other stored columns are saved back from the loaded entity.
              ChatRecipientEntity chatRecipientEntity = await _repository.GetAsync<ChatRecipientEntity>(srequest, ChatRecipientId);
              chatRecipientEntity.RecipientId = Chatrecipients.Result[i].RecipientId;
              chatRecipientEntity.ChatGroupId = Chatrecipients.Result[i].ChatGroupId;
              chatRecipientEntity.IsAdmin = Chatrecipients.Result[i].IsAdmin;
              chatRecipientEntity.LastMessage = message;
              var result = await _repository.SaveAsync(request, chatRecipientEntity);
              chatRecipientEntity = result.Result;
            }
          }

        }

        ActionResponse<ChatEntity> res = await _nsRepository.SaveAsync(request, chatentity);
        SelectResponse<Chat> chatInfo = await GetChatAsync(srequest, chatentity.ChatId);
        if (requestTrans.StartedLocal) await request.CommitTransactionAsync();

        return ActionResponse<Chat>.CreateSuccessResponse("Message Updated Sucessfully", chatInfo.Result);
      }
    }

    /// <summary>
    /// Toggles the caller's star on a message in the '|'-joined IsStared list. For example, with
    /// "3|8", user 8 unstars to "3" and user 5 stars to "3|8|5". The list starts as the bare id
    /// when nobody has starred the message yet.
    /// </summary>
    public async Task<ActionResponse<Chat>> StarMessageAsync(ActionRequest request, string chatId, long currentUser)
    {
      using (RequestTransaction requestTrans = await request.BeginTransactionAsync())
      {
        SelectRequest srequest = SelectRequest.FromRequest(request);
        ChatEntity chatentity = await _nsRepository.GetAsync<ChatEntity>(srequest, chatId);
        string isstared = chatentity.IsStared;
        if (chatentity.IsStared == null)
        {
          isstared = currentUser.ToString();
        }
        else
        {
          List<string> staredBy = isstared.Split('|').ToList();
          bool result = staredBy.Remove(currentUser.ToString());

          if (result)
          {
            isstared = string.Join("|", staredBy);
          }
          else
          {
            isstared = isstared + "|" + currentUser.ToString();
          }
        }
        chatentity.IsStared = isstared;

        ActionResponse<ChatEntity> res = await _nsRepository.SaveAsync(request, chatentity);
        SelectResponse<Chat> chatInfo = await GetChatAsync(srequest, chatentity.ChatId);
        if (requestTrans.StartedLocal) await request.CommitTransactionAsync();

        return ActionResponse<Chat>.CreateSuccessResponse("Message Updated Sucessfully", chatInfo.Result);
      }
    }

    /// <summary>
    /// Totals the caller's unread messages across every group row that GetChatsAsync(SelectRequest)
    /// returns. Column index 2 of that query is cg.ChatGroupId, so reordering its select list
    /// changes what this reads. Each group gets a fresh request that shares the transaction, so
    /// group filters do not pile up.
    /// </summary>
    public async Task<int> GetChatUnreadCountAsync(SelectRequest sRequest)
    {
      int chatcount = 0;

      DataTable dt = await GetChatsAsync(sRequest);

      if (dt.Rows.Count > 0)
      {
        for (int i = 0; i < dt.Rows.Count; i++)
        {
          object[] item = dt.Rows[i].ItemArray;
          SelectResponse<List<Chat>> chats = await GetChatsAsync(new SelectRequest(sRequest.Transaction) { Identity = sRequest.Identity }, Convert.ToInt64(item[2].ToString()), sRequest.Identity.UserId);
          chatcount = chatcount + chats.Result.Count;
        }
      }
      return chatcount;
    }

    /// <summary>
    /// Counts as unread the messages in a group that were not sent by fromUserId, have no
    /// MessageReadDate and are ordinary sent messages. In memory it then drops those whose
    /// ReadUsers lists the caller or whose blocked snapshot names the caller. For example,
    /// ReadUsers "|4|7" splits to "", "4", "7", so user 7 is excluded.
    /// </summary>
    public async Task<SelectResponse<List<Chat>>> GetChatsAsync(SelectRequest request, long chatGroupid, long fromUserId)
    {

      List<Chat> unReadRecords = new List<Chat>();

      Exp exp1 = Exp.Eq(Chat.Property.ChatGroupId.ToString(), chatGroupid);
      exp1 &= !Exp.Eq(Chat.Property.FromUserId.ToString(), fromUserId);
      exp1 &= Exp.Eq(Chat.Property.MessageReadDate.ToString(), null);
      exp1 &= Exp.Eq(Chat.Property.GroupMessageType.ToString(), 0);// send Message
      exp1 = request.Filter() is null ? exp1 : request.Filter() & exp1;
      request.Filter(exp1);

      SelectResponse<List<Chat>> unReadChats = await GetListAsync<Chat>(request);

      if (unReadChats.Result != null)
      {
        List<Chat> records = unReadChats.Result.Where(x => x.ReadUsers == null).ToList();
        unReadRecords = unReadChats.Result.Where(x => x.ReadUsers != null && !x.ReadUsers.Split('|').Contains(request.Identity.UserId.ToString())).ToList();
        // Messages with no ReadUsers are appended after the partially read ones, so the result is
        // not in fetch order.
        unReadRecords.AddRange(records);
        unReadRecords = unReadRecords.Where(x => x.BlockedContacts is null || !x.BlockedContacts.Split('|').Contains(request.Identity.UserId.ToString())).ToList();
      }

      return new SelectResponse<List<Chat>> { Result = unReadRecords };
    }

    /// <summary>
    /// Bulk-stamps MessageReadDate on every unread message of the group not sent by fromUserId, in
    /// one UpdateManyAsync call. The date is written with DateTime.ToString() in the current
    /// culture's format, not the fixed layouts used elsewhere.
    /// </summary>
    public async Task<ActionResponse> ReadAllMessagesAsync(ActionRequest request, long chatGroupId, long fromUserId)
    {

      using (RequestTransaction requestTrans = await request.BeginTransactionAsync())
      {
        // The entity is created only to supply its table name to the bulk update.
        ChatEntity chatEntity = new ChatEntity();
        Exp exp = Exp.Eq(Chat.Property.ChatGroupId.ToString(), chatGroupId);
        exp &= Exp.Eq(Chat.Property.MessageReadDate.ToString(), null);
        exp &= !Exp.Eq(Chat.Property.FromUserId.ToString(), fromUserId);
        IDictionary<string, object> dict = new Dictionary<string, object>();
        dict.Add("MessageReadDate", DateTime.UtcNow.ToString());


        ActionResponse res = await _nsRepository.UpdateManyAsync(request, chatEntity.__TableName, exp, dict);
        if (requestTrans.StartedLocal) await request.CommitTransactionAsync();
        return ActionResponse.CreateSuccessResponse("Message Updated Sucessfully", res.Result as IDictionary<string, object>);
      }
    }

    public async Task<ActionResponse> ReadAllGroupMessagesAsync(ActionRequest request, long chatGroupId)
    {
      await updateReadUsersAsync(request, chatGroupId);
      return new ActionResponse { Message = "updated SuccessFully" };
    }

    /// <summary>
    /// Records the caller as a reader on each unread group message not sent by the caller. When
    /// every member other than the sender and blocked members is listed, MessageReadDate is
    /// stamped. For example, with members 3 (sender), 4 and 7, ReadUsers "|4" becomes "|4|7" when 7
    /// reads. The sets then match exactly, so the date is set.
    /// </summary>
    public async Task<ActionResponse> updateReadUsersAsync(ActionRequest request, long chatgroupid)
    {
      SelectRequest srequest = SelectRequest.FromRequest(request);
      SelectResponse<List<Chat>> chats = await GetUnReadChatsAsync(srequest, chatgroupid);
      if (chats.Result != null)
      {
        foreach (Chat chat in chats.Result)
        {
          List<long> toRecipients = await GetToRecipientsAsync(srequest, chatgroupid, chat.FromUserId);

          if (toRecipients.Count > 0)
          {
            ChatEntity chatinfo = await _nsRepository.GetAsync<ChatEntity>(srequest, chat.ChatId);

            if (chat.ReadUsers == null)
            {
              // The leading '|' leaves an empty first element after splitting. That element is
              // filtered out below before long.Parse, which would throw on non-numeric text.
              chatinfo.ReadUsers = "|" + srequest.Identity.UserId.ToString();
            }
            else
            {
              if (!chat.ReadUsers.Split('|').Contains(srequest.Identity.UserId.ToString()))
                chatinfo.ReadUsers = chatinfo.ReadUsers + "|" + srequest.Identity.UserId.ToString();
            }

            List<string> readUsers = chatinfo.ReadUsers.Split("|").ToList();
            readUsers = readUsers.Where(x => x != "").ToList();
            var users = readUsers.Select(long.Parse).ToList();

            // Except leaves the recipients who have not read the message yet. Extra ids in
            // ReadUsers do not stop the read date from being set.
            List<long> unreadBy = toRecipients.Except(users).ToList();
            if (unreadBy.Count == 0)
            {
              chatinfo.MessageReadDate = DateTime.UtcNow.ToString();
            }

            ActionResponse<ChatEntity> response = await _nsRepository.SaveAsync(request, chatinfo);
          }
        }
      }
      return ActionResponse.CreateSuccessResponse("saved");
    }

    /// <summary>
    /// Fetches a group's messages that are still unread, not sent by the caller and whose
    /// MessageType is not 0. This sets the request's filter outright instead of ANDing with an
    /// existing one.
    /// </summary>
    public async Task<SelectResponse<List<Chat>>> GetUnReadChatsAsync(SelectRequest srequest, long chatGroupId)
    {
      Exp exp = Exp.Eq(Chat.Property.MessageReadDate.ToString(), null);
      exp &= Exp.Eq(Chat.Property.ChatGroupId.ToString(), chatGroupId);
      exp &= !Exp.Eq(Chat.Property.FromUserId.ToString(), srequest.Identity.UserId);
      exp &= !Exp.Eq(Chat.Property.MessageType.ToString(), 0);

      return await GetListAsync<Chat>(srequest.Filter(exp));
    }

    /// <summary>
    /// Same selection as the unread query but keyed on a missing MessageDeliveredDate. It feeds
    /// updateReceivedUsersAsync.
    /// </summary>
    public async Task<SelectResponse<List<Chat>>> GetUnDeliveredChatsAsync(SelectRequest srequest, long chatGroupId)
    {
      Exp exp = Exp.Eq(Chat.Property.MessageDeliveredDate.ToString(), null);
      exp &= Exp.Eq(Chat.Property.ChatGroupId.ToString(), chatGroupId);
      exp &= !Exp.Eq(Chat.Property.FromUserId.ToString(), srequest.Identity.UserId);
      exp &= !Exp.Eq(Chat.Property.MessageType.ToString(), 0);

      return await GetListAsync<Chat>(srequest.Filter(exp));
    }

    /// <summary>
    /// Returns the member ids that should receive a message from fromUserId, that is every member
    /// except the sender and those marked blocked. An empty result makes the read and delivery
    /// updaters skip the message.
    /// </summary>
    public async Task<List<long>> GetToRecipientsAsync(SelectRequest srequest, long chatGroupId, long fromUserId)
    {
      List<long> toRecipients = new List<long>();
      SelectResponse<List<ChatRecipient>> chatrecipients = await GetChatRecipientsbyChatGroupIdAsync(srequest, chatGroupId);

      if (chatrecipients.Result != null && chatrecipients.Result.Count > 0)
        toRecipients = chatrecipients.Result.Where(x => x.RecipientId != fromUserId && !x.IsBlock).Select(x => x.RecipientId).ToList();

      return toRecipients;
    }
    public async Task<SelectResponse<Chat>> messageinfoAsync(SelectRequest request, string chatid)
    {
      var data = await GetChatAsync(request, chatid);
      return SelectResponse<Chat>.CreateSuccessResponse("chat", data.Result);
    }
    #endregion

    #region update lastseen for recipientid
    /// <summary>
    /// Stamps the current UTC time as LastSeen on each of the user's membership rows, one
    /// transaction per row through UpdateLastSeenAsync.
    /// </summary>
    public async Task<ActionResponse> UpdateLastSeenByRecipientIdAsync(ActionRequest arequest, long recipientid)
    {
      SelectRequest srequest = SelectRequest.FromRequest(arequest);
      SelectResponse<List<ChatRecipient>> chatRecipientsInfo = await GetConnectedGroupsAsync(srequest, recipientid);
      if (chatRecipientsInfo.Result.Count > 0)
      {
        foreach (ChatRecipient chatRecipient in chatRecipientsInfo.Result)
        {
          await UpdateLastSeenAsync(arequest, chatRecipient.ChatRecipientId);
        }
      }

      return ActionResponse.CreateSuccessResponse("SuccessFully Updated");
    }
    #endregion

    #region delevired messages
    /// <summary>
    /// Marks pending messages as delivered to the caller in each group the caller belongs to, one
    /// group at a time.
    /// </summary>
    public async Task<ActionResponse> UpdateAllMessagesAsync(ActionRequest request)
    {
      SelectRequest srequest = SelectRequest.FromRequest(request);
      SelectResponse<List<ChatRecipient>> chatGroups = await GetConnectedGroupsAsync(srequest, srequest.Identity.UserId);
      if (chatGroups.Result != null)
      {
        foreach (ChatRecipient chatGroupInfo in chatGroups.Result)
        {
          await updateReceivedUsersAsync(request, chatGroupInfo.ChatGroupId);
        }
      }

      return new ActionResponse { Message = "SuccessFully Updated" };
    }



    /// <summary>
    /// Delivery counterpart of updateReadUsersAsync. It adds the caller to RecievedUsers on each
    /// undelivered message and stamps MessageDeliveredDate once every expected recipient is listed.
    /// For example, recipients 4 and 7 with "|4" become "|4|7" after 7 connects, and the date is
    /// set.
    /// </summary>
    public async Task<ActionResponse> updateReceivedUsersAsync(ActionRequest request, long chatgroupid)
    {
      SelectRequest srequest = SelectRequest.FromRequest(request);
      SelectResponse<List<Chat>> chats = await GetUnDeliveredChatsAsync(srequest, chatgroupid);
      if (chats.Result != null)
      {
        foreach (Chat chat in chats.Result)
        {
          List<long> toRecipients = await GetToRecipientsAsync(srequest, chatgroupid, chat.FromUserId);

          if (toRecipients.Count > 0)
          {
            ChatEntity chatinfo = await _nsRepository.GetAsync<ChatEntity>(srequest, chat.ChatId);

            if (chatinfo.RecievedUsers == null)
            {
              chatinfo.RecievedUsers = "|" + srequest.Identity.UserId.ToString();
            }
            else
            {
              if (!chatinfo.RecievedUsers.Split('|').Contains(srequest.Identity.UserId.ToString()))
                chatinfo.RecievedUsers = chatinfo.RecievedUsers + "|" + srequest.Identity.UserId.ToString();
            }

            IEnumerable<string> receivedUsers = chatinfo.RecievedUsers.Split("|").ToList().Where(x => x != "");
            List<long> users = receivedUsers.Select(long.Parse).ToList();

            List<long> notReceivedBy = toRecipients.Except(users).ToList();
            if (notReceivedBy.Count == 0)
            {
              chatinfo.MessageDeliveredDate = DateTime.UtcNow.ToString();
            }

            ActionResponse<ChatEntity> response = await _nsRepository.SaveAsync(request, chatinfo);


          }
        }
      }
      return ActionResponse.CreateSuccessResponse("saved");
    }
    #endregion

    #region clear all messages
    /// <summary>
    /// Clears a whole conversation for one user. Each message goes through DeleteMessageAsync,
    /// whose transaction joins this one, and any error rolls back and returns that error. The
    /// caller's own preview is then set to a single space. The returned Chat is the last message
    /// processed, or empty when the group has none.
    /// </summary>
    public async Task<ActionResponse<Chat>> ClearChatAsync(ActionRequest request, long chatGroupId, long fromUserId)
    {

      ActionResponse<Chat> chat = new ActionResponse<Chat>();
      using (RequestTransaction requestTrans = await request.BeginTransactionAsync())
      {
        SelectRequest srequest = SelectRequest.FromRequest(request);
        SelectResponse<List<Chat>> chatinfo = await GetChatsByGroupIdAsync(srequest, chatGroupId);
        if (chatinfo.Result != null)
        {
          // The count is captured once, before the loop starts.
          for (int len = chatinfo.Result.Count, i = 0; i < len; i++)
          {
            chat = await DeleteMessageAsync(request, chatinfo.Result[i].ChatId, fromUserId);
            if (chat.Status == ResponseStatus.Error)
            {
              if (requestTrans.StartedLocal) await request.RollbackTransactionAsync();
              return ActionResponse<Chat>.CreateErrorResponse(chat.Status.ToString(), chat.Message);
            }
          }
        }

        SelectResponse<List<ChatRecipient>> Chatrecipients = await GetChatRecipientsbyChatGroupIdAsync(srequest, chatGroupId);
        for (int i = 0; i < Chatrecipients.Result.Count; i++)
        {
          if (Chatrecipients.Result[i].RecipientId == srequest.Identity.UserId)
          {
            long ChatRecipientId = Chatrecipients.Result[i].ChatRecipientId;
            ChatRecipientEntity chatRecipientEntity = await _repository.GetAsync<ChatRecipientEntity>(srequest, ChatRecipientId);
            chatRecipientEntity.RecipientId = Chatrecipients.Result[i].RecipientId;
            chatRecipientEntity.ChatGroupId = Chatrecipients.Result[i].ChatGroupId;
            chatRecipientEntity.IsAdmin = Chatrecipients.Result[i].IsAdmin;
            chatRecipientEntity.LastMessage = " ";
            var result = await _repository.SaveAsync(request, chatRecipientEntity);
            chatRecipientEntity = result.Result;
          }
        }
        if (requestTrans.StartedLocal) await request.CommitTransactionAsync();
        return ActionResponse<Chat>.CreateSuccessResponse("Chat Cleared Sucessfully", chat.Result);
      }
    }
    #endregion

    #region Conversations Methods
    /// <summary>
    /// Finds one message by its string ChatId, ANDed with any filter already on the request.
    /// </summary>
    public async Task<SelectResponse<Chat>> GetChatAsync(SelectRequest request, string ChatId)
    {
      Exp exp = Exp.Eq(Chat.Property.ChatId.ToString(), ChatId);
      exp = request.Filter() is null ? exp : request.Filter() & exp;
      request.Filter(exp);

      return await GetSingleAsync<Chat>(request);
    }

    /// <summary>
    /// Lists the Conversation rows recorded for a ChatId.
    /// </summary>
    public async Task<SelectResponse<List<Conversation>>> GetConversationAsync(SelectRequest request, string ChatId)
    {
      Exp exp = Exp.Eq(Conversation.Property.ChatId.ToString(), ChatId);
      exp = request.Filter() is null ? exp : request.Filter() & exp;
      request.Filter(exp);

      return await GetListAsync<Conversation>(request);
    }

    /// <summary>
    /// Lists messages addressed to ToUserId. The condition uses the Conversation property name
    /// while the rows are read as Chat.
    /// </summary>
    public async Task<SelectResponse<List<Chat>>> GetChatsAsync(SelectRequest request, long ToUserId)
    {
      Exp exp = Exp.Eq(Conversation.Property.ToUserId.ToString(), ToUserId);
      exp = request.Filter() is null ? exp : request.Filter() & exp;
      request.Filter(exp);

      return await GetListAsync<Chat>(request);
    }

    public async Task<SelectResponse<List<Chat>>> GetChatsByGroupIdAsync(SelectRequest request, long chatGroupid)
    {
      Exp exp = Exp.Eq(Chat.Property.ChatGroupId.ToString(), chatGroupid);
      exp = request.Filter() is null ? exp : request.Filter() & exp;
      request.Filter(exp);

      return await GetListAsync<Chat>(request);
    }

    /// <summary>
    /// Returns the single Conversation row of a group as GetSingleAsync picks it, passing its
    /// message text through Encrypt.
    /// </summary>
    public async Task<SelectResponse<Conversation>> GetLastChatByGroupIdAsync(SelectRequest request, long ChatGroupId)
    {
      Exp exp = Exp.Eq(Chat.Property.ChatGroupId.ToString(), ChatGroupId);
      exp = request.Filter() is null ? exp : request.Filter() & exp;
      request.Filter(exp);

      SelectResponse<Conversation> result = await GetSingleAsync<Conversation>(request);
      if (!string.IsNullOrEmpty(result.Result.Message))
      {
        result.Result.Message = Encrypt(result.Result.Message);
      }
      return result;
    }

    /// <summary>
    /// Edits a message's text and marks it edited. An empty Message keeps the old text but still
    /// sets IsEdit. The response carries only the sender, recipient and group ids, not the text.
    /// </summary>
    public async Task<ActionResponse<Conversation>> UpdateMessageByChatIdAsync(ActionRequest request, string ChatId, string Message)
    {

      using (RequestTransaction requestTrans = await request.BeginTransactionAsync())
      {
        SelectRequest srequest = SelectRequest.FromRequest(request);
        ChatEntity chatEntity = await _nsRepository.GetAsync<ChatEntity>(srequest, ChatId);
        if (!string.IsNullOrEmpty(Message))
        {
          chatEntity.Message = Encrypt(Message);
        }
        chatEntity.IsEdit = true;
        await _nsRepository.SaveAsync(request, chatEntity);

        Conversation info = new Conversation()
        {
          ToUserId = chatEntity.ToUserId,
          FromUserId = chatEntity.FromUserId,
          ChatGroupId = chatEntity.ChatGroupId
        };
        if (requestTrans.StartedLocal) await request.CommitTransactionAsync();

        return ActionResponse<Conversation>.CreateSuccessResponse("Chat Updated", info);
      }

    }

    public async Task<SelectResponse<List<ChatContact>>> GetContactsAsync(SelectRequest request)
    {
      return await GetListAsync<ChatContact>(request);
    }
    private string Encrypt(string message)
    {
      return message;
    }
    private string Decrypt(string message)
    {
      return message;
    }

    /// <summary>
    /// Builds the contact list from the membership users. Restricted users and users with login
    /// disabled are dropped, and the rest are sorted by UserName. Every contact is reported as
    /// online and private, and an empty phone number becomes "0".
    /// </summary>
    public async Task<SelectResponse<List<ChatContact>>> GetChatContactsAsync(SelectRequest request)
    {
      IMembershipManager membershipManager = DependencyConfig.Resolve<IMembershipManager>();
      List<ChatContact> chatContacts = new List<ChatContact>();

      SelectResponse<List<User>> contacts = await membershipManager.GetUsersAsync(request);

      if (contacts.Result.Count > 0)
      {
        contacts.Result = contacts.Result.Where(x => !x.IsRestrictedUser && x.LoginEnabled)
          .OrderBy(x => x.UserName).ToList();
        foreach (User contact in contacts.Result)
        {
          ChatContact chatContact = new ChatContact();
          chatContact.ContactId = contact.UserId;
          chatContact.ContactName = contact.UserName;
          chatContact.PhotoUrl = contact.PhotoUrl;
          chatContact.IsOnline = true;
          chatContact.IsPrivate = true; //default
          chatContact.PhoneNumber = string.IsNullOrEmpty(contact.PhoneNumber) ? "0" : contact.PhoneNumber;
          chatContact.EmailId = contact.EmailAddress;
          chatContact.IsRestrictedUser = contact.IsRestrictedUser;
          chatContact.IsLoginEnabled = contact.LoginEnabled;
          chatContacts.Add(chatContact);
        }
      }

      return new SelectResponse<List<ChatContact>> { Result = chatContacts };
    }

    /// <summary>
    /// Returns one row per group the caller belongs to, newest MessageLastUpdatedDate first.
    /// ContactId is the other member of the recipient pair. Name and photo come from the group for
    /// named groups and from the user record for private ones. lastseen is taken from one other
    /// member's row. The row also carries the caller's own preview, block, mute and draft values.
    /// The caller id is a long written into the text.
    /// </summary>
    public async Task<DataTable> GetChatsAsync(SelectRequest request)
    {
      long Id = request.Identity.UserId;
      string sql = "select case when cg.Recipient1 = " + Id.ToString() + " then cg.Recipient2 else cg.Recipient1 end as ContactId, "
        + " case when cg.IsPrivate = false then cg.GroupName else c.username end as ContactName, "
        + " cg.ChatGroupId,cg.GroupName,r.LastMessage,(select lastseen from Unibasenotify_ChatRecipients where recipientid <> " + Id.ToString() + " and chatgroupid = cg.chatgroupid limit 1) as lastseen,r.isblock,r.ismute,r.draftmessage,cg.messagelastupdateddate,cg.IsPrivate,cg.VersionGuid, "
        + " case when cg.IsPrivate = false then cg.PhotoUrl else c.PhotoUrl end as PhotoUrl from Unibasenotify_ChatRecipients r "
        + " inner join Unibasenotify_ChatGroups cg on cg.ChatGroupId = r.ChatGroupId  "
        + " left join unibasecmn_users c on c.userid = (case when cg.Recipient1 = " + Id.ToString() + " then cg.Recipient2 else cg.Recipient1 end) "
        + " left join GalmelioCrm_Employees e on e.EmployeeId = (case when cg.Recipient1 = " + Id.ToString() + " then cg.Recipient2 else cg.Recipient1 end)  where r.RecipientId = " + Id.ToString() + " order by MessageLastUpdatedDate desc";

      Select select = new Select()
       .AllColumns()
       .FromQuery(sql);

      DataTable dt = await GetDataTableAsync(request, select);
      return dt;
    }

    /// <summary>
    /// Maps the other party's user id to the group id for each of the caller's private groups.
    /// Dictionary.Add throws if the same other user appears in two private groups with the caller.
    /// </summary>
    public async Task<Dictionary<long, long>> OnlineStatusAsync(SelectRequest request)
    {
      long id = request.Identity.UserId;
      string query = "select recipient1,recipient2,unibasenotify_chatrecipients.chatgroupid from unibasenotify_chatrecipients inner join unibasenotify_chatgroups on unibasenotify_chatgroups.chatgroupid=unibasenotify_chatrecipients.chatgroupid where recipientid=" + id.ToString() + " and unibasenotify_chatgroups.isprivate='true'";

      Select select = new Select()
       .AllColumns().FromQuery(query);

      var dt = await GetDataTableAsync(request, select);

      Dictionary<long, long> dict = new Dictionary<long, long>();
      if (dt != null && dt.Rows.Count > 0)
      {
        for (int i = 0; i < dt.Rows.Count; i++)
        {
          object[] item = dt.Rows[i].ItemArray;
          long recipient1 = Convert.ToInt64(item[0]);
          long recipient2 = Convert.ToInt64(item[1]);
          long chatgroupid = Convert.ToInt64(item[2]);

          if (recipient1 != id)
          {
            dict.Add(recipient1, chatgroupid);
          }
          else
          {
            dict.Add(recipient2, chatgroupid);
          }
        }
      }
      return dict;
    }
    /// <summary>
    /// Lists name, photo and last update time of groups that both the caller and contactid belong
    /// to, where the contact's membership is not blocked. Groups whose name is the literal text
    /// 'null' are excluded.
    /// </summary>
    public async Task<DataTable> GetChatGroupsAsync(SelectRequest request, long contactid)
    {
      long Id = request.Identity.UserId;
      string sql = "select groupname,photourl,unibasenotify_chatgroups.lastupdateddate from unibasenotify_chatgroups where chatgroupid in(select chatgroupid from unibasenotify_chatrecipients where chatgroupid "
                  + " in(select unibasenotify_chatgroups.chatgroupid from unibasenotify_chatgroups "
                  + " inner join unibasenotify_chatrecipients on unibasenotify_chatgroups.chatgroupid=unibasenotify_chatrecipients.chatgroupid where recipientid= "
                  + Id.ToString() + ")and unibasenotify_chatrecipients.recipientid=" + contactid.ToString() + " and unibasenotify_chatrecipients.isblock=false)and groupname!='null'";
      Select select = new Select()
       .AllColumns()
       .FromQuery(sql);

      DataTable dt = await GetDataTableAsync(request, select);
      return dt;
    }

    /// <summary>
    /// Copies a Chat field by field into the MessageDetails packet. It runs synchronously despite
    /// its name.
    /// </summary>
    public MessageDetails InfoToPacketsAsync(Chat chatInfo)
    {
      return new MessageDetails
      {
        ChatId = chatInfo.ChatId,
        ChatGroupId = chatInfo.ChatGroupId,
        FromUserId = chatInfo.FromUserId,
        ToUserId = chatInfo.ToUserId,
        CreatedDate = chatInfo.CreatedDate,
        Message = chatInfo.Message,
        LastSeen = chatInfo.LastSeen,
        MessageStatusId = chatInfo.MessageStatusId,
        MessageDeliveredDate = chatInfo.MessageDeliveredDate,
        MessageReadDate = chatInfo.MessageReadDate,
        StatusId = chatInfo.StatusId,
        CreatedBy = chatInfo.CreatedBy,
        FilePath = chatInfo.FilePath,
        FileName = chatInfo.FileName,
        FileType = chatInfo.FileType,
        CommentChatId = chatInfo.CommentChatId,
        QuotedMessage = chatInfo.QuotedMessage,
        TempId = chatInfo.TempId,
        MessageType = chatInfo.MessageType,
        MessageSentDate = chatInfo.MessageSentDate,
        Users = chatInfo.Users,
        FromUserName = chatInfo.FromUserName,
        RecievedUsers = chatInfo.RecievedUsers,
        ReadUsers = chatInfo.ReadUsers,
        ClearChatFor = chatInfo.ClearChatFor,
        IsDelete = chatInfo.IsDelete,
        IsEdit = chatInfo.IsEdit,
        DeliveredBy = chatInfo.DeliveredBy,
        ReadBy = chatInfo.ReadBy,
        GroupMessageType = chatInfo.GroupMessageType
      };
    }

    public async Task<SelectResponse> UpdateContactStatusAsync(string unibaseId, long userId, bool isOnline)
    {
      await Task.Delay(0);
      return null;
    }


    #endregion

    #region Chat Recipients Methods
    /// <summary>
    /// Upserts one membership row. Every recipient entity visible to a fresh request is loaded, and
    /// the first with the same RecipientId and ChatGroupId is taken, so a member is not duplicated
    /// in a group. The mapped columns are then overwritten from obj, and the row is re-read through
    /// the view by its key.
    /// </summary>
    public async Task<ActionResponse<ChatRecipient>> SaveChatRecipientAsync(ActionRequest request, Requests.ChatRecipient obj)
    {

      using (RequestTransaction requestTrans = await request.BeginTransactionAsync())
      {
        SelectRequest srequest = SelectRequest.FromRequest(request);
        List<ChatRecipientEntity> chatResult = await _repository.GetListAsync<ChatRecipientEntity>(srequest);
        ChatRecipientEntity chatRecipientEntity = chatResult.Where(m => m.RecipientId == obj.RecipientId).Where(m => m.ChatGroupId == obj.ChatGroupId).FirstOrDefault();
        if (chatRecipientEntity is null)
        {
          chatRecipientEntity = new ChatRecipientEntity
          {
            __IsNewEntity = true
          };
        }

        chatRecipientEntity.ChatGroupId = obj.ChatGroupId;
        chatRecipientEntity.LastSeen = obj.LastSeen;
        chatRecipientEntity.RecipientId = obj.RecipientId;
        chatRecipientEntity.statusid = obj.StatusId;
        chatRecipientEntity.IsAdmin = obj.IsAdmin;
        chatRecipientEntity.LastMessage = obj.Lastmessage;
        chatRecipientEntity.IsMute = obj.IsMute;
        chatRecipientEntity.DraftMessage = obj.DraftMessage;
        chatRecipientEntity.IsBlock = obj.IsBlock;

        ActionResponse<ChatRecipientEntity> result = await _repository.SaveAsync(request, chatRecipientEntity);
        chatRecipientEntity = result.Result;

        // __Id of the saved entity is the stored key, so the re-read also works for a row inserted
        // just now.
        SelectResponse<ChatRecipient> chatRecipientInfo = await GetChatRecipientAsync(srequest, chatRecipientEntity.__Id);
        if (requestTrans.StartedLocal) await request.CommitTransactionAsync();

        return ActionResponse<ChatRecipient>.CreateSuccessResponse("ChatRecipient saved", chatRecipientInfo.Result);
      }
    }

    public async Task<SelectResponse<ChatRecipient>> GetChatRecipientAsync(SelectRequest request, long ChatRecipientId)
    {
      Exp exp = Exp.Eq(ChatRecipient.Property.ChatRecipientId.ToString(), ChatRecipientId);
      exp = request.Filter() is null ? exp : request.Filter() & exp;
      request.Filter(exp);

      return await GetSingleAsync<ChatRecipient>(request);
    }
    /// <summary>
    /// Finds one member's row in one group. Mute, draft, admin and removal all locate the row this
    /// way.
    /// </summary>
    public async Task<SelectResponse<ChatRecipient>> GetChatRecipientAsync(SelectRequest request, long chatGroupid, long recipientId)
    {
      Exp exp = Exp.Eq(ChatRecipient.Property.ChatGroupId.ToString(), chatGroupid);
      exp = exp & Exp.Eq(ChatRecipient.Property.RecipientId.ToString(), recipientId);
      exp = request.Filter() is null ? exp : request.Filter() & exp;
      request.Filter(exp);

      return await GetSingleAsync<ChatRecipient>(request);
    }

    public async Task<SelectResponse<List<ChatRecipient>>> GetChatRecipientsbyChatGroupIdAsync(SelectRequest request, long ChatGroupId)
    {
      Exp exp = Exp.Eq(ChatRecipient.Property.ChatGroupId.ToString(), ChatGroupId);
      exp = request.Filter() is null ? exp : request.Filter() & exp;
      request.Filter(exp);

      return await GetListAsync<ChatRecipient>(request);
    }

    public async Task<SelectResponse<List<ChatRecipient>>> GetChatRecipientsAsync(SelectRequest request)
    {
      return await GetListAsync<ChatRecipient>(request);
    }

    /// <summary>
    /// Lists all membership rows of a user, which gives every group the user is in.
    /// </summary>
    public async Task<SelectResponse<List<ChatRecipient>>> GetConnectedGroupsAsync(SelectRequest request, long RecipientId)
    {
      Exp exp = Exp.Eq(ChatRecipient.Property.RecipientId.ToString(), RecipientId);
      exp = request.Filter() is null ? exp : request.Filter() & exp;
      request.Filter(exp);

      return await GetListAsync<ChatRecipient>(request);
    }

    /// <summary>
    /// Flips the caller's mute flag in a group, copying the other stored values so
    /// SaveChatRecipientAsync leaves them in place. A status of None counts as success. A missing
    /// row or any other status returns the "failed to update" error.
    /// </summary>
    public async Task<ActionResponse<ChatRecipient>> MuteNotificationAsync(ActionRequest actionRequest, long chatGroupId)
    {
      SelectRequest srequest = SelectRequest.FromRequest(actionRequest);
      SelectResponse<ChatRecipient> data = await GetChatRecipientAsync(srequest, chatGroupId, actionRequest.Identity.UserId);

      if (data.Result != null)
      {
        Requests.ChatRecipient chatrecipient = new Requests.ChatRecipient();
        chatrecipient.ChatGroupId = data.Result.ChatGroupId;
        chatrecipient.ChatRecipientId = data.Result.ChatRecipientId;
        chatrecipient.RecipientId = data.Result.RecipientId;
        chatrecipient.LastSeen = data.Result.LastSeen;
        chatrecipient.StatusId = data.Result.StatusId;
        chatrecipient.IsAdmin = data.Result.IsAdmin;
        chatrecipient.UserStatusId = data.Result.UserStatusId;
        chatrecipient.Lastmessage = data.Result.LastMessage;
        chatrecipient.IsMute = !data.Result.IsMute;
        chatrecipient.IsBlock = data.Result.IsBlock;
        ActionResponse<ChatRecipient> result = await SaveChatRecipientAsync(actionRequest, chatrecipient);

        if (result.Status == ResponseStatus.None)
        {
          return new ActionResponse<ChatRecipient> { Result = result.Result };
        }
      }
      return ActionResponse<ChatRecipient>.CreateErrorResponse("501", "failed to update");
    }
    /// <summary>
    /// Stamps the current UTC time as LastSeen on one membership row. An unknown id creates a new
    /// row holding only that timestamp.
    /// </summary>
    public async Task<ActionResponse> UpdateLastSeenAsync(ActionRequest request, long ChatRecipientId)
    {
      using (RequestTransaction requestTrans = await request.BeginTransactionAsync())
      {
        SelectRequest sRequest = new SelectRequest(request.Transaction)
        {
          Identity = request.Identity
        };

        ChatRecipientEntity chatRecipientEntity = await _repository.GetAsync<ChatRecipientEntity>(sRequest, ChatRecipientId);

        if (chatRecipientEntity is null)
        {
          chatRecipientEntity = new ChatRecipientEntity
          {
            __IsNewEntity = true
          };
        }

        chatRecipientEntity.LastSeen = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");

        ActionResponse<ChatRecipientEntity> result = await _repository.SaveAsync(request, chatRecipientEntity);

        if (requestTrans.StartedLocal) await request.CommitTransactionAsync(false);
      }

      return ActionResponse.CreateSuccessResponse("updated");
    }

    /// <summary>
    /// Flips IsBlock on one membership row. Blocked members are skipped for notifications, previews
    /// and read or delivery counting, and are recorded in the BlockedContacts of messages sent
    /// afterwards. The commit runs before the save status is checked, and a status of None returns
    /// the refreshed row.
    /// </summary>
    public async Task<ActionResponse<ChatRecipient>> BlockUserOrUnblockAsync(ActionRequest arequest, long chatrecipientid)
    {
      ChatRecipient chatrecipientinfo = new ChatRecipient();
      SelectRequest srequest = SelectRequest.FromRequest(arequest);
      using (RequestTransaction tran = await arequest.BeginTransactionAsync())
      {
        ChatRecipientEntity chatRecipientEntity = await _repository.GetAsync<ChatRecipientEntity>(srequest, chatrecipientid);
        chatRecipientEntity.IsBlock = !chatRecipientEntity.IsBlock;

        ActionResponse<ChatRecipientEntity> result = await _repository.SaveAsync(arequest, chatRecipientEntity);
        if (tran.StartedLocal)
        {
          await arequest.CommitTransactionAsync();
        }
        if (result.Status == ResponseStatus.None)
        {

          var res = await GetChatRecipientAsync(srequest, chatrecipientid);

          chatrecipientinfo = res.Result;
          return new ActionResponse<ChatRecipient> { Result = chatrecipientinfo, Message = "Updated" };
        }
        return ActionResponse<ChatRecipient>.CreateErrorResponse("501", "Failed to update");
      }
    }
    /// <summary>
    /// Saves the caller's draft for a group and sets the preview to match. An empty message, or the
    /// literal text "null", restores the preview from the last visible message: its file name for
    /// files, a deletion notice for deleted messages, otherwise its text. Any other value is stored
    /// unchanged as the draft, and its "message" value gets the "[draft]" prefix. For example,
    /// {"message":"see you"} gives "[draft]see you".
    /// </summary>
    public async Task<ActionResponse<ChatRecipient>> draftMessageAsync(ActionRequest request, string message, long chatgroupid)
    {
      ChatRecipient result = new ChatRecipient();
      SelectRequest arequest = SelectRequest.FromRequest(request);
      var data = await GetChatRecipientAsync(arequest, chatgroupid, request.Identity.UserId);
      string lastmessage = "[draft]";
      if (string.IsNullOrEmpty(message) || message == "null")
      {
        var lastrecord = await GetLastMessageAsync(arequest, chatgroupid);
        if (lastrecord.Result == null || string.IsNullOrEmpty(lastrecord.Result.Message))
        {
          lastmessage = "";
        }
        else
        {
          lastmessage = lastrecord.Result.Message;
        }
        // GetLastMessageAsync returns an empty Chat rather than null, so these property reads
        // still run. With an empty Chat the preview stays empty.
        if(!string.IsNullOrEmpty(lastrecord.Result.FilePath))
        {
          lastmessage = lastrecord.Result.FileName;
        }
        else if (lastrecord.Result.IsDelete)
        {
          if (lastrecord.Result.FromUserId == request.Identity.UserId)
          {
            lastmessage = "You deleted this message";
          }
          else
          {
            lastmessage = "This message was deleted";
          }
        }
      }
      else
      {
        // The draft has to be a JSON object. When it has no "message" key, the preview is just
        // "[draft]".
        Dictionary<string, string> decodemessage = JsonConvert.DeserializeObject<Dictionary<string, string>>(message);

        if (decodemessage.ContainsKey("message"))
        {
          lastmessage = lastmessage + decodemessage["message"];
        }
      }
      if (data.Result != null)
      {
        Requests.ChatRecipient chatrecipient = new Requests.ChatRecipient();
        chatrecipient.ChatGroupId = chatgroupid;
        chatrecipient.ChatRecipientId = data.Result.ChatRecipientId;
        chatrecipient.RecipientId = data.Result.RecipientId;
        chatrecipient.LastSeen = data.Result.LastSeen;
        chatrecipient.StatusId = data.Result.StatusId;
        chatrecipient.IsAdmin = data.Result.IsAdmin;
        chatrecipient.UserStatusId = data.Result.UserStatusId;
        chatrecipient.DraftMessage = message;
        chatrecipient.Lastmessage = lastmessage;
        chatrecipient.IsMute = data.Result.IsMute;
        chatrecipient.IsBlock = data.Result.IsBlock;
        var info = await SaveChatRecipientAsync(request, chatrecipient);
        result = info.Result;
      }
      return new ActionResponse<ChatRecipient> { Result = result, Message = "saved" };
    }


    /// <summary>
    /// Removes one member from a group. Status None commits (when started locally) and reports
    /// success. Any other status rolls back and returns the repository's code and message.
    /// </summary>
    public async Task<ActionResponse> DeleteChatRecipientAsync(ActionRequest request, long chatGroupId, long recipientId)
    {
      using (RequestTransaction requestTrans = await request.BeginTransactionAsync())
      {
        ActionResponse response = new ActionResponse();
        SelectRequest srequest = SelectRequest.FromRequest(request);
        SelectResponse<ChatRecipient> chatRecipientInfo = await GetChatRecipientAsync(srequest, chatGroupId, recipientId);
        if (chatRecipientInfo.Result != null)
        {
          response = await _repository.DeleteAsync<ChatRecipientEntity>(request, chatRecipientInfo.Result.ChatRecipientId);
        }

        if (response.Status == ResponseStatus.None)
        {
          if (requestTrans.StartedLocal) await request.CommitTransactionAsync(false);
          return ActionResponse.CreateSuccessResponse("Deleted successfully");
        }

        if (requestTrans.StartedLocal) await request.RollbackTransactionAsync();

        return ActionResponse.CreateErrorResponse(response.Code, response.Message);
      }
    }


    /// <summary>
    /// Grants or revokes admin on a member's row. The caller must already be an admin of the group,
    /// otherwise the "403" error is returned before anything changes. After a successful save,
    /// "MakeAdmin" or "RemoveAdmin" is sent to the chat hub with the caller's session id, the group
    /// and the affected member. No request transaction is opened here.
    /// </summary>
    public async Task<ActionResponse> UpdateAdminStatusAsync(ActionRequest request, long chatGroupId, long recipientId, bool isadmin)
    {
      SelectRequest srequest = SelectRequest.FromRequest(request);
      SelectResponse<ChatRecipient> chatRecipientinfo = await GetChatRecipientAsync(srequest, chatGroupId, recipientId);
      SelectResponse<ChatRecipient> adminStatus = await GetChatRecipientAsync(srequest, chatGroupId, request.Identity.UserId);

      if (adminStatus.Result is null || !adminStatus.Result.IsAdmin)
        return ActionResponse.CreateErrorResponse("403", "Not an admin");
      if (chatRecipientinfo.Result != null)
      {
        ChatRecipientEntity res = await _repository.GetAsync<ChatRecipientEntity>(srequest, chatRecipientinfo.Result.ChatRecipientId);
        res.IsAdmin = isadmin;
        ActionResponse<ChatRecipientEntity> result = await _repository.SaveAsync(request, res);
        if (result.Status == ResponseStatus.None)
        {
          string method = isadmin ? "MakeAdmin" : "RemoveAdmin";
          string huburl = ConfigurationRegistry.Configuration["currenturl"] + "chathub";
          HubConnection hubConnection = HubHelper.GetHubConnection(huburl);
          hubConnection.InvokeAsync(method, request.Identity.SessionId, chatGroupId, chatRecipientinfo.Result.RecipientId);

          return ActionResponse.CreateSuccessResponse(result.Message, result.Result);
        }

        return ActionResponse.CreateErrorResponse(result.Code, result.Message);
      }
      return ActionResponse.CreateErrorResponse("400", "No Record Found");
    }

    #endregion
  }
}
