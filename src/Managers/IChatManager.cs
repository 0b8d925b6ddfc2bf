/*
 * Declares the chat operations a manager provides: contacts and conversations, chat groups and
 * their members, sending, editing, deleting, starring and forwarding messages, read and delivery
 * updates, and online status. Reads mostly take a SelectRequest and return a SelectResponse, while
 * changes take an ActionRequest and return an ActionResponse, with a few exceptions. Group lookups
 * come in three overloads: by two recipients, by two recipients plus privacy and name, and by
 * group id. Every member returns a Task except InfoToPacketsAsync.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Unibase.Platform.Data;
using Unibase.Platform.Managers;
using UniConnect.Chats.Infos;
using UniConnect.Chats.Packets;

namespace UniConnect.Chats.Managers
{
	public interface IChatManager : IManager
	{
		/// <summary>
		/// Takes no request object, only the unibaseId, user id and online flag, yet returns a
		/// SelectResponse.
		/// </summary>
		Task<SelectResponse> UpdateContactStatusAsync(string unibaseId, long userId, bool isOnline);
		Task<ActionResponse<ChatRecipient>> draftMessageAsync(ActionRequest request,string message,long chatgroupid);
		Task<SelectResponse<ChatRecipient>> GetChatRecipientAsync(SelectRequest request, long chatGroupid, long recipientId);
		/// <summary>
		/// Recipients come as untyped dictionaries, so their keys are not checked at compile time.
		/// </summary>
		Task<ActionResponse<List<ChatContact>>> MultipleForwardAsync(ActionRequest request,List<Dictionary<string, object>> recipients, List<string> messages);
        Task<ActionResponse<ChatRecipient>> MuteNotificationAsync(ActionRequest request, long chatgroupid);
        Task<SelectResponse<List<ChatContact>>> GetContactsAsync(SelectRequest srequest);
        Task<SelectResponse<List<Conversation>>> GetConversationAsync(SelectRequest srequest, string chatid);
        /// <summary>
        /// The parameter is Requests.ChatGroup, a different type from the ChatGroup returned, so
        /// callers must not pass one where the other is expected.
        /// </summary>
        Task<ActionResponse<ChatGroup>> SaveChatGroupAsync(ActionRequest request, Requests.ChatGroup obj);
        Task<SelectResponse<List<ChatContact>>> GetChatContactsAsync(SelectRequest request);
        Task<ActionResponse<Chat>> ClearChatAsync(ActionRequest request, long chatGroupId, long fromUserId);
        Task<ActionResponse<Chat>> SaveChatAsync(ActionRequest request, Requests.Chat obj);
        Task<SelectResponse<Chat>> GetLastMessageAsync(SelectRequest srequest, long chatgroupid);
        Task<ActionResponse> ReadAllMessagesAsync(ActionRequest request, long chatGroupId, long fromUserId);
        Task<ActionResponse> ReadAllGroupMessagesAsync(ActionRequest request, long chatGroupId);
        Task<ActionResponse> UpdateAdminStatusAsync(ActionRequest request, long chatGroupId, long recipientId, bool isAdmin);
        Task<SelectResponse<List<Chat>>> GetChatsAsync(SelectRequest request, long chatGroupid, long fromUserId);
        Task<ActionResponse> UpdateLastMessageAsync(ActionRequest request, long chatGroupId, string message);
        Task<ActionResponse<Chat>> DeleteMessageAsync(ActionRequest request, string chatId,long fromuserId);
        Task<ActionResponse<Chat>> EditMessageAsync(ActionRequest request, string chatId, string message);
        Task<ActionResponse<Chat>> DeleteForEveryOneAsync(ActionRequest request, string chatId);
        /// <summary>
        /// This two-recipient overload also matches on privacy and group name.
        /// </summary>
        Task<SelectResponse<ChatGroup>> GetChatGroupAsync(SelectRequest request, long Recipient1, long Recipient2, bool isprivate, string groupname);
        Task<SelectResponse<ChatGroup>> GetChatGroupAsync(SelectRequest request, long Recipient1, long Recipient2);
        Task<SelectResponse<List<Chat>>> GetChatsByGroupIdAsync(SelectRequest request, long chatGroupid);
        Task<ActionResponse<Chat>> StarMessageAsync(ActionRequest request, string chatId, long currentUser);
        Task<SelectResponse<Chat>> GetChatAsync(SelectRequest request, string ChatId);
        Task<ActionResponse<ChatRecipient>> BlockUserOrUnblockAsync(ActionRequest arequest, long chatrecipientid);
        Task<SelectResponse<List<Chat>>> GetMediaAsync(SelectRequest request, long chatgroupId);
        /// <summary>
        /// This GetChatsAsync overload returns a raw DataTable instead of a typed SelectResponse
        /// list and takes no group or user id.
        /// </summary>
        Task<DataTable> GetChatsAsync(SelectRequest request);
        Task<ActionResponse<ChatGroup>> ChangeProfileImageAsync(ActionRequest request, long chatGroupId, string photoUrl);
        Task<ActionResponse<ChatGroup>> ChangeGroupNameAsync(ActionRequest request, long chatGroupId, string groupName);

        /// <summary>
        /// Looks a group up by its ChatGroupId alone.
        /// </summary>
        Task<SelectResponse<ChatGroup>> GetChatGroupAsync(SelectRequest request, long ChatGroupId);
        Task<SelectResponse<List<ChatRecipient>>> GetChatRecipientsbyChatGroupIdAsync(SelectRequest request, long ChatGroupId);
        Task<SelectResponse<List<ChatRecipient>>> GetConnectedGroupsAsync(SelectRequest request, long RecipientId);
        Task<ActionResponse> UpdateLastSeenAsync(ActionRequest request, long ChatRecipientId);
        /// <summary>
        /// Needs both the ChatRecipientId row key and the recipientId user id.
        /// </summary>
        Task<ActionResponse> DeleteChatRecipientAsync(ActionRequest request, long ChatRecipientId,long recipientId);

        /// <summary>
        /// Takes an ActionRequest yet returns a SelectResponse, unlike the plain GetChatGroupAsync
        /// overloads.
        /// </summary>
        Task<SelectResponse<ChatGroup>> GetOrCreateChatGroupAsync(ActionRequest request, long recipient1, long recipient2);
        /// <summary>
        /// Returns a map from long to long, and what each side holds is set by the implementation.
        /// </summary>
        Task<Dictionary<long, long>> OnlineStatusAsync(SelectRequest request);
        Task<string> GetMessageLastUpdatedDateAsync(SelectRequest srequest, long chatgroupid);
        Task<ActionResponse> UpdateLastSeenByRecipientIdAsync(ActionRequest arequest, long recipientid);
        Task<ActionResponse> UpdateAllMessagesAsync(ActionRequest request);
        Task<SelectResponse<Chat>> messageinfoAsync(SelectRequest request, string chatid);
        Task<int> GetChatUnreadCountAsync(SelectRequest selectRequest);
        Task<List<long>> GetToRecipientsAsync(SelectRequest srequest,long chatGroupId, long fromUserId);
        Task<DataTable> GetChatGroupsAsync(SelectRequest request, long contactid);
        /// <summary>
        /// Returns MessageDetails directly rather than a Task, so callers don't await it despite
        /// its suffix.
        /// </summary>
        MessageDetails InfoToPacketsAsync(Chat chatInfo);
       
    }



}
