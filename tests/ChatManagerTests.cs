/*
 * Drives the chat manager end to end through a shared program fixture, and also checks two
 * call-manager requests. Each test makes fresh users with UserAsync and builds chats with
 * PrivateChatAsync, GroupAsync or SendAsync. It then calls IChatManager with request objects made
 * by the acting user. It checks the responses and also reads the stored rows back through
 * RecipientAsync, ChatAsync and ScalarAsync. Tests in the "program" collection share one fixture
 * and one growing Log, so log checks always embed fresh user ids to avoid matching another test's
 * entries.
 */
using System.Data;
using Unibase.Core.Helpers.Conference.Requests;
using Unibase.Dependency;
using Unibase.Platform.Data;
using UniConnect.Calls.Enums;
using UniConnect.Calls.Managers;
using UniConnect.Chats.Infos;
using UniConnect.Chats.Managers;
using UniConnect.Chats.Packets;
using Conference = Unibase.Core.Helpers.Conference.Requests.Conference;
using Requests = UniConnect.Chats.Requests;

namespace UniConnect.Tests
{
    // The manager's jobs, through IChatManager as ChatBroker resolves it.
    [Collection("program")]
    public class ChatManagerTests
    {
        /// <summary>
        /// Shared fixture that creates users, chats and groups, reads stored rows and holds the Log
        /// text the notification checks search.
        /// </summary>
        private readonly ProgramFixture _program;
        /// <summary>
        /// The manager under test, taken from the fixture so every test calls the same resolved
        /// instance.
        /// </summary>
        private readonly IChatManager _chats;

        public ChatManagerTests(ProgramFixture program)
        {
            _program = program;
            _chats = program.Chats;
        }

        /// <summary>
        /// Getting or creating a private chat from either side must land on one group, and both
        /// lookups (by user pair and by group id) must find it.
        /// </summary>
        [Fact]
        public async Task PrivateChatIsMadeOnceAndFoundByEitherRecipient()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync();

            ChatGroup made = (await _chats.GetOrCreateChatGroupAsync(a.NewActionRequest(), a.Id, b.Id)).Result;
            // The second call passes the ids in reverse order, so the pair lookup has to ignore
            // who is sender and who is receiver.
            ChatGroup again = (await _chats.GetOrCreateChatGroupAsync(b.NewActionRequest(), b.Id, a.Id)).Result;

            Assert.True(made.IsPrivate);
            Assert.Equal(made.ChatGroupId, again.ChatGroupId);
            Assert.Equal(made.ChatGroupId, (await _chats.GetChatGroupAsync(b.NewSelectRequest(), b.Id, a.Id)).Result.ChatGroupId);
            Assert.Equal(made.ChatGroupId, (await _chats.GetChatGroupAsync(a.NewSelectRequest(), made.ChatGroupId)).Result.ChatGroupId);
            var members = (await _chats.GetChatRecipientsbyChatGroupIdAsync(a.NewSelectRequest(), made.ChatGroupId)).Result;
            // Member ids are sorted before comparing, so the check does not depend on the order
            // the manager returns recipients in.
            Assert.Equal(new[] { a.Id, b.Id }, members.Select(m => m.RecipientId).OrderBy(id => id));
        }

        /// <summary>
        /// GroupAsync makes the first user the only admin. The name, photo and last message are
        /// then changed, and the group is found again by its new name alone.
        /// </summary>
        [Fact]
        public async Task GroupChatIsSavedRenamedAndFoundByName()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync(), c = await _program.UserAsync();
            long group = await _program.GroupAsync(a, b, c);

            var members = (await _chats.GetChatRecipientsbyChatGroupIdAsync(a.NewSelectRequest(), group)).Result;
            Assert.Equal(3, members.Count);
            Assert.Equal(a.Id, Assert.Single(members, m => m.IsAdmin).RecipientId);

            // Adding the creator's id keeps the name unique across tests, because the name lookup
            // searches every group in the shared store.
            string name = "renamed" + a.Id;
            Assert.Equal(name, (await _chats.ChangeGroupNameAsync(a.NewActionRequest(), group, name)).Result.GroupName);
            Assert.Equal("team.png", (await _chats.ChangeProfileImageAsync(a.NewActionRequest(), group, "team.png")).Result.PhotoUrl);
            // The stored text has its asterisks turned into spaces: "*hello*" is read back as "
            // hello ".
            await _chats.UpdateLastMessageAsync(a.NewActionRequest(), group, "*hello*");

            // Zero ids and false make this a lookup by group name only.
            ChatGroup found = (await _chats.GetChatGroupAsync(a.NewSelectRequest(), 0, 0, false, name)).Result;
            Assert.Equal((group, " hello ", "team.png"), (found.ChatGroupId, found.LastMessage, found.PhotoUrl));
        }

        /// <summary>
        /// Each failure comes back as a response rather than an exception. The error messages
        /// differ in case ("no record found" against "No Record Found"), so the expected strings
        /// are matched exactly.
        /// </summary>
        [Fact]
        public async Task ErrorPathsAnswerWithTheirMessages()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync(), stranger = await _program.UserAsync();
            long group = await _program.GroupAsync(a, b);

            // Looking up an unknown name gives the message "No Group Exists" and a null result; no
            // error status is asserted here.
            SelectResponse<ChatGroup> missing = await _chats.GetChatGroupAsync(a.NewSelectRequest(), 0, 0, false, "no group " + a.Id);
            Assert.Equal(("No Group Exists", null), (missing.Message, missing.Result));
            ActionResponse<ChatGroup> renamed = await _chats.ChangeGroupNameAsync(a.NewActionRequest(), -1, "x");
            Assert.Equal((ResponseStatus.Error, "no record found"), (renamed.Status, renamed.Message));
            // A user who is not a member cannot mute the group, because there is no recipient row
            // to update.
            ActionResponse<ChatRecipient> muted = await _chats.MuteNotificationAsync(stranger.NewActionRequest(), group);
            Assert.Equal((ResponseStatus.Error, "failed to update"), (muted.Status, muted.Message));
            ActionResponse notAdmin = await _chats.UpdateAdminStatusAsync(b.NewActionRequest(), group, b.Id, true);
            // b is a member but not an admin, so b's attempt to make itself admin fails and b's
            // stored IsAdmin stays false.
            Assert.Equal((ResponseStatus.Error, false), (notAdmin.Status, (await _program.RecipientAsync(group, b)).IsAdmin));
            ActionResponse notMember = await _chats.UpdateAdminStatusAsync(a.NewActionRequest(), group, stranger.Id, true);
            Assert.Equal((ResponseStatus.Error, "No Record Found"), (notMember.Status, notMember.Message));
        }

        /// <summary>
        /// One group send must skip muted and blocked members when notifying, still push a count
        /// update to the muted member, and set LastMessage only for members who are not blocked.
        /// </summary>
        [Fact]
        public async Task SavedMessageRemindsNotifiesAndSetsLastMessage()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync(), muted = await _program.UserAsync(), blocked = await _program.UserAsync();
            long group = await _program.GroupAsync(a, b, muted, blocked);
            await _chats.MuteNotificationAsync(muted.NewActionRequest(), group);
            // Blocking takes the blocked member's recipient row id, not the user id.
            await _chats.BlockUserOrUnblockAsync(a.NewActionRequest(), (await _program.RecipientAsync(group, blocked)).ChatRecipientId);
            await using Client mutedClient = await _program.ConnectAsync(muted);
            // The wait is started before the save, so an updatechatcount event sent during the
            // save is already being listened for and is awaited after the asserts on the saved
            // chat.
            Task<System.Text.Json.JsonElement[]> count = mutedClient.Expect("updatechatcount", 0);

            Requests.Chat request = new Requests.Chat { ChatGroupId = group, FromUserId = a.Id, Message = "https://example.org/page" };
            Chat chat = (await _chats.SaveChatAsync(a.NewActionRequest(), request)).Result;

            // The saved chat comes back with message type 3 for this text, the blocked member's id
            // as a string in BlockedContacts, and the sender's name filled in.
            Assert.Equal((3, blocked.Id.ToString(), a.Name), (chat.MessageType, chat.BlockedContacts, chat.FromUserName));
            await count;
            // The trailing comma makes the id match whole. Without it, id 12 would also match an
            // entry for user 123.
            Assert.Contains($"\"ToUserId\":{b.Id},", _program.Log);
            Assert.DoesNotContain($"\"ToUserId\":{muted.Id},", _program.Log);
            Assert.DoesNotContain($"\"ToUserId\":{blocked.Id},", _program.Log);
            Assert.Equal(request.Message, (await _program.RecipientAsync(group, b)).LastMessage);
            // The blocked member's LastMessage stays null, so that row was not touched by the
            // save.
            Assert.Null((await _program.RecipientAsync(group, blocked)).LastMessage);
            Requests.Chat file = new Requests.Chat { ChatGroupId = group, FromUserId = a.Id, FilePath = "/files/report.pdf", FileName = "report.pdf", FileType = "application/pdf" };
            await _chats.SaveChatAsync(a.NewActionRequest(), file);
            // A file with no text is notified with the subject "<sender> in group<id>" (the name
            // GroupAsync gives) and the message "APPLICATION report.pdf". That is the part of
            // FileType before the slash, in upper case, followed by the file name.
            Assert.Contains($"\"ToUserId\":{b.Id},\"Subject\":\"{a.Name} in group{a.Id}\",\"Message\":\"APPLICATION report.pdf\"", _program.Log);

            User c = await _program.UserAsync();
            // This request has a ToUserId but no ChatGroupId, so the save has to find or create
            // the private chat between a and c. The next line checks it is the same group
            // PrivateChatAsync finds.
            Chat first = (await _chats.SaveChatAsync(a.NewActionRequest(), new Requests.Chat { FromUserId = a.Id, ToUserId = c.Id, Message = "hi" })).Result;
            Assert.Equal(await _program.PrivateChatAsync(c, a), first.ChatGroupId);
            Assert.Contains($"\"ToUserId\":{c.Id},", _program.Log);
            Assert.Equal("hi", (await _program.RecipientAsync(first.ChatGroupId, c)).LastMessage);
        }

        /// <summary>
        /// Forwarding one message to two contacts saves one copy per contact, in the group named
        /// for that contact.
        /// </summary>
        [Fact]
        public async Task ForwardSavesEachMessageForEachRecipient()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync(), c = await _program.UserAsync();
            long withB = await _program.PrivateChatAsync(a, b), withC = await _program.PrivateChatAsync(a, c);
            string chatId = await _program.SendAsync(a, withB, "forward me");

            var recipients = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { ["contactId"] = b.Id, ["chatGroupId"] = withB },
                new Dictionary<string, object> { ["contactId"] = c.Id, ["chatGroupId"] = withC }
            };
            var result = await _chats.MultipleForwardAsync(a.NewActionRequest(), recipients, new List<string> { chatId });

            // Results follow the order of the recipients list: b's chat first, then c's.
            Assert.Equal(new[] { withB, withC }, result.Result.Select(r => r.ChatGroupId));
            // b's chat now holds the original plus the forwarded copy, so there are two messages
            // with this text. c's chat holds only the copy.
            Assert.Equal(2, (await _chats.GetChatsByGroupIdAsync(a.NewSelectRequest(), withB)).Result.Count(m => m.Message == "forward me"));
            Assert.Equal("forward me", Assert.Single((await _chats.GetChatsByGroupIdAsync(a.NewSelectRequest(), withC)).Result).Message);
        }

        /// <summary>
        /// Several reads of the same three messages: list, single message, message info, last
        /// message, last-updated date, media and conversation.
        /// </summary>
        [Fact]
        public async Task MessagesAreReadBack()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync();
            long group = await _program.PrivateChatAsync(a, b);
            string first = await _program.SendAsync(a, group, "first");
            string second = await _program.SendAsync(b, group, "second");
            Requests.Chat file = new Requests.Chat { ChatGroupId = group, FromUserId = a.Id, Message = "photo.png", FilePath = "/files/photo.png", FileName = "photo.png", FileType = "image/png", MessageType = 8 };
            string media = (await _chats.SaveChatAsync(a.NewActionRequest(), file)).Result.ChatId;
            SelectRequest request = a.NewSelectRequest();

            // Messages come back newest first, so the media message saved last is at the front.
            Assert.Equal(new[] { media, second, first }, (await _chats.GetChatsByGroupIdAsync(request, group)).Result.Select(c => c.ChatId));
            Assert.Equal("first", (await _chats.GetChatAsync(request, first)).Result.Message);
            Assert.Equal("second", (await _chats.messageinfoAsync(request, second)).Result.Message);
            Chat last = (await _chats.GetLastMessageAsync(request, group)).Result;
            Assert.Equal(media, last.ChatId);
            // The last-updated date is a string in the format "MM-dd-yyyy HH:mm:ss", built from
            // the last message's sent date.
            Assert.Equal(last.MessageSentDate.ToString("MM-dd-yyyy HH:mm:ss"), await _chats.GetMessageLastUpdatedDateAsync(request, group));
            // Only the file message saved with MessageType 8 comes back as media. The two text
            // messages do not.
            Assert.Equal(media, Assert.Single((await _chats.GetMediaAsync(request, group)).Result).ChatId);
            Assert.Equal(first, Assert.Single((await _chats.GetConversationAsync(request, first)).Result).ChatId);
        }

        /// <summary>
        /// Edit, star, delete-for-me, delete-for-everyone and clear, with each step changing the
        /// member rows' LastMessage.
        /// </summary>
        [Fact]
        public async Task MessagesAreEditedStarredDeletedAndCleared()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync();
            long group = await _program.PrivateChatAsync(a, b);
            string older = await _program.SendAsync(a, group, "older");
            string newest = await _program.SendAsync(a, group, "newest");

            // Editing the newest message flags it as edited and copies the new text into the other
            // member's LastMessage.
            Chat edited = (await _chats.EditMessageAsync(a.NewActionRequest(), newest, "edited")).Result;
            Assert.Equal(("edited", true), (edited.Message, edited.IsEdit));
            Assert.Equal("edited", (await _program.RecipientAsync(group, b)).LastMessage);
            // Starring keeps the ids of the users who starred. After a stars, b stars, and a stars
            // again, only b's id is left, so a second star by the same user takes that user off.
            Assert.Equal(a.Id.ToString(), (await _chats.StarMessageAsync(a.NewActionRequest(), older, a.Id)).Result.IsStared);
            await _chats.StarMessageAsync(b.NewActionRequest(), older, b.Id);
            Assert.Equal(b.Id.ToString(), (await _chats.StarMessageAsync(a.NewActionRequest(), older, a.Id)).Result.IsStared);
            // Delete-for-me only adds the deleter's id to ClearChatFor; the message itself is
            // kept.
            Assert.Equal(b.Id.ToString(), (await _chats.DeleteMessageAsync(b.NewActionRequest(), older, b.Id)).Result.ClearChatFor);
            Chat deleted = (await _chats.DeleteForEveryOneAsync(a.NewActionRequest(), newest)).Result;
            // Deleting for everyone empties the text and sets IsDelete. The member's LastMessage
            // becomes "This message was deleted".
            Assert.Equal(("", true), (deleted.Message, deleted.IsDelete));
            Assert.Equal("This message was deleted", (await _program.RecipientAsync(group, b)).LastMessage);

            await _chats.ClearChatAsync(a.NewActionRequest(), group, a.Id);
            // Clearing appends the clearer's id with a comma. The newest message had no entry, so
            // it holds "a". The older one already held b, so it becomes "b,a".
            Assert.Equal(new[] { a.Id.ToString(), b.Id + "," + a.Id }, new[] { (await _program.ChatAsync(newest)).ClearChatFor, (await _program.ChatAsync(older)).ClearChatFor });
            // After clearing, the clearer's own LastMessage is a single space, not null or empty.
            Assert.Equal(" ", (await _program.RecipientAsync(group, a)).LastMessage);
        }

        /// <summary>
        /// Delivered and read dates are only set once every member other than the sender has
        /// received or read the message. Until then, ids collect in "|"-prefixed lists.
        /// </summary>
        [Fact]
        public async Task MessagesAreDeliveredThenRead()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync(), c = await _program.UserAsync();
            long group = await _program.GroupAsync(a, b, c);
            string chatId = await _program.SendAsync(a, group, "news");

            await _chats.UpdateAllMessagesAsync(b.NewActionRequest());
            Chat chat = await _program.ChatAsync(chatId);
            // After only b has fetched, RecievedUsers is "|<b>" and the delivered date is still
            // null, because c has not received the message yet.
            Assert.Equal(("|" + b.Id, null), (chat.RecievedUsers, chat.MessageDeliveredDate));
            await _chats.UpdateAllMessagesAsync(c.NewActionRequest());
            Assert.NotNull((await _program.ChatAsync(chatId)).MessageDeliveredDate);

            await _chats.ReadAllGroupMessagesAsync(b.NewActionRequest(), group);
            chat = await _program.ChatAsync(chatId);
            Assert.Equal(("|" + b.Id, null), (chat.ReadUsers, chat.MessageReadDate));
            // ReadAllMessagesAsync by the last unread member, c, fills in the read date.
            await _chats.ReadAllMessagesAsync(c.NewActionRequest(), group, c.Id);
            Assert.NotNull((await _program.ChatAsync(chatId)).MessageReadDate);
        }

        /// <summary>
        /// The id lists must match whole ids, not parts of longer ids.
        /// </summary>
        [Fact]
        public async Task UserIdsInsideOtherIdsAreToldApart()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync();
            // The user id is built from LongIdBase plus a's id, passed in explicitly rather than
            // generated.
            User longer = await _program.UserAsync(userId: ProgramFixture.LongIdBase + a.Id);
            long group = await _program.GroupAsync(b, a, longer);
            await _chats.BlockUserOrUnblockAsync(b.NewActionRequest(), (await _program.RecipientAsync(group, longer)).ChatRecipientId);
            Requests.Chat file = new Requests.Chat { ChatGroupId = group, FromUserId = b.Id, Message = "photo.png", FilePath = "/files/photo.png", FileName = "photo.png", FileType = "image/png", MessageType = 8 };
            string chatId = (await _chats.SaveChatAsync(b.NewActionRequest(), file)).Result.ChatId;
            SelectRequest request = a.NewSelectRequest();

            await _chats.UpdateAllMessagesAsync(longer.NewActionRequest());
            await _chats.UpdateAllMessagesAsync(a.NewActionRequest());
            await _chats.ReadAllGroupMessagesAsync(longer.NewActionRequest(), group);
            // longer has already received and read the message, but a must still see it as unread.
            // So a's id must not count as found inside longer's entry.
            Assert.Equal(chatId, Assert.Single((await _chats.GetChatsAsync(request, group, a.Id)).Result).ChatId);
            await _chats.ReadAllGroupMessagesAsync(a.NewActionRequest(), group);
            Chat chat = await _program.ChatAsync(chatId);
            // RecievedUsers holds one "|"-prefixed entry per member in the order they fetched:
            // "|<longer>|<a>".
            Assert.Equal((longer.Id.ToString(), "|" + longer.Id + "|" + a.Id), (chat.BlockedContacts, chat.RecievedUsers));
            Assert.NotNull(chat.MessageDeliveredDate);
            Assert.NotNull(chat.MessageReadDate);
            await _chats.StarMessageAsync(longer.NewActionRequest(), chatId, longer.Id);
            // With a second starrer, ids are joined with "|": longer's id first, then a's.
            Assert.Equal(longer.Id + "|" + a.Id, (await _chats.StarMessageAsync(a.NewActionRequest(), chatId, a.Id)).Result.IsStared);

            // longer deleting the message for itself must not hide it from a's last-message and
            // media queries.
            await _chats.DeleteMessageAsync(longer.NewActionRequest(), chatId, longer.Id);
            Assert.Equal(chatId, (await _chats.GetLastMessageAsync(request, group)).Result.ChatId);
            Assert.Equal(chatId, Assert.Single((await _chats.GetMediaAsync(request, group)).Result).ChatId);
            // BlockedContacts is cleared directly in the table, so the next two reads show the
            // results do not depend on that column either.
            await _program.ScalarAsync("update unibasenotify_chats set blockedcontacts = null where chatid = $1", chatId);
            Assert.Equal(chatId, (await _chats.GetLastMessageAsync(request, group)).Result.ChatId);
            Assert.Equal(chatId, Assert.Single((await _chats.GetMediaAsync(request, group)).Result).ChatId);
        }

        /// <summary>
        /// Unread messages are counted per member: the receiver sees both, the sender none, and
        /// reading the group brings the count to zero.
        /// </summary>
        [Fact]
        public async Task UnreadMessagesAreCountedUntilRead()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync();
            long group = await _program.PrivateChatAsync(a, b);
            await _program.SendAsync(a, group, "one");
            await _program.SendAsync(a, group, "two");

            Assert.Equal(2, (await _chats.GetChatsAsync(b.NewSelectRequest(), group, b.Id)).Result.Count);
            Assert.Empty((await _chats.GetChatsAsync(a.NewSelectRequest(), group, a.Id)).Result);
            // The count is across every chat of b's, not just this group; b is new, so only these
            // two messages count.
            Assert.Equal(2, await _chats.GetChatUnreadCountAsync(b.NewSelectRequest()));
            await _chats.ReadAllGroupMessagesAsync(b.NewActionRequest(), group);
            Assert.Equal(0, await _chats.GetChatUnreadCountAsync(b.NewSelectRequest()));
        }

        /// <summary>
        /// Listing queries for chats, contacts, groups, online status and recipients, all checked
        /// from one user's side.
        /// </summary>
        [Fact]
        public async Task ChatListAndContactsAreListed()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync(), restricted = await _program.UserAsync(restricted: true);
            long chat = await _program.PrivateChatAsync(a, b);
            long group = await _program.GroupAsync(a, b);
            await _program.SendAsync(a, chat, "hello");

            // GetChatsAsync returns a DataTable, so the row for this chat is picked with a
            // DataTable filter on chatgroupid.
            DataRow row = (await _chats.GetChatsAsync(b.NewSelectRequest())).Select("chatgroupid = " + chat).Single();
            Assert.Equal((a.Id, a.Name, "hello"), ((long)row["contactid"], (string)row["contactname"], (string)row["lastmessage"]));
            Assert.Contains((await _chats.GetContactsAsync(a.NewSelectRequest())).Result, c => c.ContactId == b.Id && c.ChatGroupId == group);
            List<ChatContact> contacts = (await _chats.GetChatContactsAsync(a.NewSelectRequest())).Result;
            Assert.Contains(contacts, c => c.ContactId == b.Id);
            // A user created as restricted is left out of the chat contacts even though it exists
            // in the store.
            Assert.DoesNotContain(contacts, c => c.ContactId == restricted.Id);
            DataTable groups = await _chats.GetChatGroupsAsync(a.NewSelectRequest(), b.Id);
            // Only the one group shared with b is listed, named "group" plus the creator's id; the
            // private chat does not appear.
            Assert.Equal("group" + a.Id, Assert.Single(groups.Rows.Cast<DataRow>())["groupname"]);
            // Online status maps each contact id to the private chat with that contact. The group
            // a shares with b is not in the map.
            Assert.Equal(new Dictionary<long, long> { [b.Id] = chat }, await _chats.OnlineStatusAsync(a.NewSelectRequest()));
            // The group's recipients minus the given user, so only b is left.
            Assert.Equal(new[] { b.Id }, await _chats.GetToRecipientsAsync(a.NewSelectRequest(), group, a.Id));
        }

        /// <summary>
        /// Per-member settings: mute, block, draft, admin, last seen and removal.
        /// </summary>
        [Fact]
        public async Task MemberSettingsAreChanged()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync(), c = await _program.UserAsync();
            long group = await _program.GroupAsync(a, b, c);
            await using Client bClient = await _program.ConnectAsync(b);
            // b's own connection waits for a makeadmin event; its first value must be b's id.
            Task<System.Text.Json.JsonElement[]> madeAdmin = bClient.Expect("makeadmin", 2);

            Assert.True((await _chats.MuteNotificationAsync(b.NewActionRequest(), group)).Result.IsMute);
            Assert.True((await _chats.BlockUserOrUnblockAsync(a.NewActionRequest(), (await _program.RecipientAsync(group, c)).ChatRecipientId)).Result.IsBlock);
            // The draft is sent as JSON. Its message value is stored in LastMessage with the
            // prefix "[draft]".
            Assert.Equal("[draft]hi", (await _chats.draftMessageAsync(b.NewActionRequest(), "{\"message\":\"hi\"}", group)).Result.LastMessage);
            // A successful admin change answers with status None, not a success value.
            Assert.Equal(ResponseStatus.None, (await _chats.UpdateAdminStatusAsync(a.NewActionRequest(), group, b.Id, true)).Status);
            Assert.True((await _program.RecipientAsync(group, b)).IsAdmin);
            Assert.Equal(b.Id, (await madeAdmin)[0].GetInt64());

            await _chats.UpdateLastSeenAsync(a.NewActionRequest(), (await _program.RecipientAsync(group, b)).ChatRecipientId);
            Assert.NotNull((await _program.RecipientAsync(group, b)).LastSeen);
            // Unlike the call before, which takes a recipient row id, this overload takes a user
            // id (c.Id) and still updates c's row in the group.
            await _chats.UpdateLastSeenByRecipientIdAsync(a.NewActionRequest(), c.Id);
            Assert.NotNull((await _program.RecipientAsync(group, c)).LastSeen);
            Assert.Equal(new[] { group }, (await _chats.GetConnectedGroupsAsync(a.NewSelectRequest(), c.Id)).Result.Select(r => r.ChatGroupId));

            // Removing c deletes the recipient row, so RecipientAsync returns null and two members
            // remain.
            await _chats.DeleteChatRecipientAsync(a.NewActionRequest(), group, c.Id);
            Assert.Null(await _program.RecipientAsync(group, c));
            Assert.Equal(2, (await _chats.GetChatRecipientsbyChatGroupIdAsync(a.NewSelectRequest(), group)).Result.Count);
        }

        /// <summary>
        /// An empty draft puts the last real message back and stores an empty draft string.
        /// </summary>
        [Fact]
        public async Task EmptyDraftPutsBackTheLastMessage()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync();
            long group = await _program.PrivateChatAsync(a, b);
            await _program.SendAsync(a, group, "latest");
            await _chats.draftMessageAsync(b.NewActionRequest(), "{\"message\":\"typing\"}", group);

            // The earlier draft had replaced LastMessage, so this checks the text comes back as
            // "latest", not "[draft]typing".
            ChatRecipient member = (await _chats.draftMessageAsync(b.NewActionRequest(), "", group)).Result;

            Assert.Equal(("latest", ""), (member.LastMessage, member.DraftMessage));
        }

        /// <summary>
        /// The call manager is resolved from the dependency container, not the fixture, and both
        /// calls are checked through the Log.
        /// </summary>
        [Fact]
        public async Task CallsReachTheConferenceService()
        {
            User a = await _program.UserAsync();
            ICallManager calls = DependencyConfig.Resolve<ICallManager>();
            Conference conference = new Conference { ConferenceId = a.Id, ConferenceName = a.Name, Participants = new List<Participant> { new Participant { ParticipantId = a.Id } } };

            await calls.CreateCallAsync(conference);
            // Splitting on "Conference " gives one piece more than there are matches. Counting
            // after the first call lets the check below prove the audio call adds exactly one
            // entry.
            int before = _program.Log.Split("Conference ").Length;
            await calls.CreateCallAsync(CallType.Audio);

            // The first call's request is logged as JSON with its name, id and participant list in
            // this order.
            Assert.Contains($"\"ConferenceName\":\"{a.Name}\",\"ConferenceId\":{a.Id},\"Participants\":[{{\"ParticipantId\":{a.Id},", _program.Log);
            Assert.Equal(before + 1, _program.Log.Split("Conference ").Length);
        }

        [Fact]
        public async Task ChatInfoBecomesAPacket()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync();
            Chat chat = await _program.ChatAsync(await _program.SendAsync(a, await _program.PrivateChatAsync(a, b), "packed"));

            // InfoToPacketsAsync returns the packet directly, so there is nothing to await.
            MessageDetails packet = _chats.InfoToPacketsAsync(chat);

            // The packet copies the chat's ids, text and sender name, with message type 1 expected
            // for a plain text send.
            Assert.Equal((chat.ChatId, chat.ChatGroupId, a.Id, "packed", a.Name, 1), (packet.ChatId, packet.ChatGroupId, packet.FromUserId, packet.Message, packet.FromUserName, packet.MessageType));
        }
    }
}
