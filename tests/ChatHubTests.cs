/*
 * Exercises the chat hub end to end through SignalR clients of one running program, which xUnit
 * hands to every test in the "program" collection. Each test asks the program for new users and
 * usually a private chat or group between them, then connects clients for those users. It sets up
 * Expect for the hub events it wants before invoking the hub method that should cause them. It
 * then awaits those events and checks the stored chat rows through the program's Chats manager or
 * ChatAsync. Where an event must not arrive, the test waits 300 ms and asserts that its
 * expectation is still incomplete.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using UniConnect.Chats.Packets;
using Infos = UniConnect.Chats.Infos;
using Requests = UniConnect.Chats.Requests;

namespace UniConnect.Tests
{
    // The hub's jobs, as SignalR clients of the running program see them.
    [Collection("program")]
    public class ChatHubTests
    {
        /// <summary>
        /// The shared running program; each test asks it for new users rather than reusing any.
        /// </summary>
        private readonly ProgramFixture _program;

        public ChatHubTests(ProgramFixture program)
        {
            _program = program;
        }

        /// <summary>
        /// A message packet from the user into the chat, with MessageType fixed at 1; the default
        /// text "hello" is what the send tests look for in received and stored messages.
        /// </summary>
        private static MessageDetails Packet(User from, long chatGroupId, string message = "hello") =>
            new MessageDetails { SessionId = from.Session, FromUserId = from.Id, ChatGroupId = chatGroupId, Message = message, MessageType = 1 };

        /// <summary>
        /// The packet UpdateActiveChatGroup takes, naming the chat the user now has open; in these
        /// tests a message sent into an open chat is marked read as well as delivered.
        /// </summary>
        private static Connect Open(User user, long chatGroupId) => new Connect { SessionId = user.Session, UserId = user.Id, ActiveChatGroupId = chatGroupId };

        /// <summary>
        /// b is offline when a sends, so the message waits undelivered. When b connects, a must be
        /// told b is online with the arguments (b.Id, true), and the waiting message must be marked
        /// received by b and given a delivery date.
        /// </summary>
        [Fact]
        public async Task ConnectingReceivesMessagesAndTellsContacts()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync();
            long chat = await _program.PrivateChatAsync(a, b);
            await using Client aClient = await _program.ConnectAsync(a);
            // Set up before b connects, since the announcement is what b's connecting causes.
            Task<JsonElement[]> online = aClient.Expect("onlinestatus", 2);
            // Stored through the program rather than the hub, while b has no connection.
            string chatId = await _program.SendAsync(a, chat, "while away");

            await using Client bClient = await _program.ConnectAsync(b);

            JsonElement[] status = await online;
            Assert.Equal((b.Id, true), (status[0].GetInt64(), status[1].GetBoolean()));
            Infos.Chat message = await _program.ChatAsync(chatId);
            // After b connects, the stored receiver list has a leading bar, so for b.Id 42 it
            // reads "|42", unlike the bare id that SentMessageIsSavedReceivedDeliveredAndRead
            // finds.
            Assert.Equal("|" + b.Id, message.RecievedUsers);
            Assert.NotNull(message.MessageDeliveredDate);
        }

        [Fact]
        public async Task LeavingSetsLastSeenAndTellsContacts()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync();
            long chat = await _program.PrivateChatAsync(a, b);
            await using Client aClient = await _program.ConnectAsync(a);
            // Not disposed by await using, because disposing it is the step under test: closing
            // b's only connection is b leaving.
            Client bClient = await _program.ConnectAsync(b);
            // The predicate skips onlinestatus events that announce someone online, so only b
            // going offline completes this.
            Task<JsonElement[]> offline = aClient.Expect("onlinestatus", 2, args => !args[1].GetBoolean());

            await bClient.DisposeAsync();

            Assert.Equal(b.Id, (await offline)[0].GetInt64());
            // b's recipient row is polled until its LastSeen is set, rather than read once right
            // after the event.
            await ProgramFixture.WaitForAsync(async () => (await _program.RecipientAsync(chat, b)).LastSeen != null);

            await using Client again = await _program.ConnectAsync(b);
            // Called from a's connection with b's id, this still leaves b in the list that
            // follows.
            await aClient.Connection.InvokeAsync("UserDisConnected", b.Id);
            Task<JsonElement[]> status = aClient.Expect("updatedstatus");
            await aClient.Connection.InvokeAsync("updateotherstatus", a.Session, a.Id);
            // The first argument of updatedstatus is the array of ids of a's connected contacts,
            // which here holds b alone.
            Assert.Equal(b.Id, Assert.Single((await status)[0].EnumerateArray()).GetInt64());
            // Called from b's own connection, the same call takes b out, so the next list is
            // empty.
            await again.Connection.InvokeAsync("UserDisConnected", b.Id);
            // The check waits for an empty list, so an event that still lists b does not end the
            // wait.
            status = aClient.Expect("updatedstatus", check: args => args[0].GetArrayLength() == 0);
            await aClient.Connection.InvokeAsync("updateotherstatus", a.Session, a.Id);
            await status;
        }

        /// <summary>
        /// a shares chats with b and c, but only b connects, so updateotherstatus answers a with
        /// b's id alone. c is left out because c is offline, and a is not listed either.
        /// </summary>
        [Fact]
        public async Task OtherStatusListsConnectedContacts()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync(), c = await _program.UserAsync();
            await _program.PrivateChatAsync(a, b);
            await _program.PrivateChatAsync(a, c);
            await using Client aClient = await _program.ConnectAsync(a), bClient = await _program.ConnectAsync(b);
            Task<JsonElement[]> status = aClient.Expect("updatedstatus");

            await aClient.Connection.InvokeAsync("updateotherstatus", a.Session, a.Id);

            Assert.Equal(new[] { b.Id }, (await status)[0].EnumerateArray().Select(e => e.GetInt64()));
        }

        /// <summary>
        /// a types in a group with b and a third member whom a has blocked. b has two connections,
        /// and both must get onUserTyping. Neither the typer's own connection nor the blocked
        /// member's may get it.
        /// </summary>
        [Fact]
        public async Task TypingReachesOtherUnblockedMembers()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync(), blocked = await _program.UserAsync();
            long group = await _program.GroupAsync(a, b, blocked);
            // The block is made through the manager, on the blocked member's recipient row in this
            // group.
            await _program.Chats.BlockUserOrUnblockAsync(a.NewActionRequest(), (await _program.RecipientAsync(group, blocked)).ChatRecipientId);
            await using Client aClient = await _program.ConnectAsync(a), bClient = await _program.ConnectAsync(b), bOther = await _program.ConnectAsync(b), blockedClient = await _program.ConnectAsync(blocked);
            Task<JsonElement[]> typing = bClient.Expect("onUserTyping"), otherTyping = bOther.Expect("onUserTyping"), blockedTyping = blockedClient.Expect("onUserTyping"), ownTyping = aClient.Expect("onUserTyping");

            await aClient.Connection.InvokeAsync("UserTyping", new Typing { SessionId = a.Session, FromUserId = a.Id, ChatGroupId = group, IsTyping = true });

            // SignalR's JSON protocol writes property names camel-cased, hence "fromUserId" here
            // and "message" or "recievedUsers" below.
            Assert.Equal(a.Id, (await typing)[0].GetProperty("fromUserId").GetInt64());
            await otherTyping;
            // An event that never comes cannot be awaited, so the test gives it 300 ms and then
            // checks that neither expectation has completed.
            await Task.Delay(300);
            Assert.False(blockedTyping.IsCompleted || ownTyping.IsCompleted);
        }

        /// <summary>
        /// b opens the chat before a sends, so one send makes the message received, delivered and
        /// read. a gets both receipt events naming b. The stored row carries b's bare id, without a
        /// leading bar, in RecievedUsers and ReadUsers, and it has a read date.
        /// </summary>
        [Fact]
        public async Task SentMessageIsSavedReceivedDeliveredAndRead()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync();
            long chat = await _program.PrivateChatAsync(a, b);
            await using Client aClient = await _program.ConnectAsync(a), bClient = await _program.ConnectAsync(b);
            await bClient.Connection.InvokeAsync("UpdateActiveChatGroup", Open(b, chat));
            Task<JsonElement[]> received = bClient.Expect("onMessageReceived"), delivered = aClient.Expect("UpdateDeliveryStatus"), read = aClient.Expect("UpdateReadStatus");

            await aClient.Connection.InvokeAsync("SendPrivateMessage", Packet(a, chat));

            Assert.Equal("hello", (await received)[0].GetProperty("message").GetString());
            Assert.Equal(b.Id.ToString(), (await delivered)[0].GetProperty("recievedUsers").GetString());
            Assert.Equal(b.Id.ToString(), (await read)[0].GetProperty("readUsers").GetString());
            Infos.Chat saved = Assert.Single((await _program.Chats.GetChatsByGroupIdAsync(a.NewSelectRequest(), chat)).Result);
            Assert.Equal(("hello", b.Id.ToString(), b.Id.ToString()), (saved.Message, saved.RecievedUsers, saved.ReadUsers));
            Assert.NotNull(saved.MessageReadDate);
        }

        /// <summary>
        /// In a group of three with c offline, the message reaches b, but its delivery date stays
        /// null and a has had no UpdateDeliveryStatus yet. Once c connects, the date is set, so a
        /// group message counts as delivered only when every recipient has it.
        /// </summary>
        [Fact]
        public async Task DeliveryDateWaitsForEveryRecipient()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync(), c = await _program.UserAsync();
            long group = await _program.GroupAsync(a, b, c);
            await using Client aClient = await _program.ConnectAsync(a), bClient = await _program.ConnectAsync(b);
            Task<JsonElement[]> received = bClient.Expect("onMessageReceived"), delivered = aClient.Expect("UpdateDeliveryStatus");

            await aClient.Connection.InvokeAsync("SendPrivateMessage", Packet(a, group));

            await received;
            Infos.Chat saved = Assert.Single((await _program.Chats.GetChatsByGroupIdAsync(a.NewSelectRequest(), group)).Result);
            Assert.Equal((b.Id.ToString(), null), (saved.RecievedUsers, saved.MessageDeliveredDate));
            // Checked right away with no wait, so this only catches an event that has already come
            // in.
            Assert.False(delivered.IsCompleted);
            await using Client cClient = await _program.ConnectAsync(c);
            Assert.NotNull((await _program.ChatAsync(saved.ChatId)).MessageDeliveredDate);

            // All are online, only b has the chat open: the message is delivered, not read.
            await bClient.Connection.InvokeAsync("UpdateActiveChatGroup", Open(b, group));
            await aClient.Connection.InvokeAsync("SendPrivateMessage", Packet(a, group, "second"));
            // The group now holds two messages, so the second one is picked by its text.
            Infos.Chat second = (await _program.Chats.GetChatsByGroupIdAsync(a.NewSelectRequest(), group)).Result.Single(m => m.Message == "second");
            Assert.NotNull(second.MessageDeliveredDate);
            Assert.Null(second.MessageReadDate);
        }

        /// <summary>
        /// b sends the receipts itself by calling UpdateDeliveryStatus and UpdateReadStatus, with
        /// no new message. Each call returns the chat with b's id as receiver or reader. a gets
        /// both events, each with its date set.
        /// </summary>
        [Fact]
        public async Task ReceiptsAloneReachTheSender()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync();
            long chat = await _program.PrivateChatAsync(a, b);
            await using Client aClient = await _program.ConnectAsync(a), bClient = await _program.ConnectAsync(b);
            await bClient.Connection.InvokeAsync("UpdateActiveChatGroup", Open(b, chat));
            Task<JsonElement[]> delivered = aClient.Expect("UpdateDeliveryStatus"), read = aClient.Expect("UpdateReadStatus");

            Requests.Chat deliveredChat = await bClient.Connection.InvokeAsync<Requests.Chat>("UpdateDeliveryStatus", Packet(a, chat));
            Requests.Chat readChat = await bClient.Connection.InvokeAsync<Requests.Chat>("UpdateReadStatus", Packet(a, chat));

            Assert.Equal((b.Id.ToString(), b.Id.ToString()), (deliveredChat.RecievedUsers, readChat.ReadUsers));
            Assert.NotNull((await delivered)[0].GetProperty("messageDeliveredDate").GetString());
            Assert.NotNull((await read)[0].GetProperty("messageReadDate").GetString());
        }

        /// <summary>
        /// The message is stored before anyone connects, so it is still unread when b opens the
        /// chat. a has the chat open first, so b's opening tells a through OnPrivateWindowOpened,
        /// carrying the chat id. It also marks the message read by b, and ReadUsers gets the same
        /// leading bar, "|" + b.Id.
        /// </summary>
        [Fact]
        public async Task OpeningAChatReadsItAndTellsThoseInIt()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync();
            long chat = await _program.PrivateChatAsync(a, b);
            string chatId = await _program.SendAsync(a, chat, "unread");
            await using Client aClient = await _program.ConnectAsync(a), bClient = await _program.ConnectAsync(b);
            await aClient.Connection.InvokeAsync("UpdateActiveChatGroup", Open(a, chat));
            Task<JsonElement[]> opened = aClient.Expect("OnPrivateWindowOpened");

            await bClient.Connection.InvokeAsync("UpdateActiveChatGroup", Open(b, chat));

            Assert.Equal(chat, (await opened)[0].GetInt64());
            Infos.Chat message = await _program.ChatAsync(chatId);
            Assert.Equal("|" + b.Id, message.ReadUsers);
            Assert.NotNull(message.MessageReadDate);
        }

        [Fact]
        public async Task EditedMessageReachesRecipients()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync();
            long chat = await _program.PrivateChatAsync(a, b);
            await using Client aClient = await _program.ConnectAsync(a), bClient = await _program.ConnectAsync(b);
            Task<JsonElement[]> edited = bClient.Expect("Editedmsg");

            await aClient.Connection.InvokeAsync("Editmessage", Packet(a, chat, "fixed"));

            Assert.Equal("fixed", (await edited)[0].GetProperty("message").GetString());
        }

        /// <summary>
        /// The chat id is not that of a stored message, only a string unique to a. b, a member of
        /// the chat, gets Deleteforeveryone with it. outsider is connected but not in the chat, and
        /// must not get it within 300 ms.
        /// </summary>
        [Fact]
        public async Task DeleteForAllReachesTheChatsOtherMembers()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync(), outsider = await _program.UserAsync();
            long chat = await _program.PrivateChatAsync(a, b);
            await using Client aClient = await _program.ConnectAsync(a), bClient = await _program.ConnectAsync(b), outsiderClient = await _program.ConnectAsync(outsider);
            Task<JsonElement[]> deleted = bClient.Expect("Deleteforeveryone"), outsiderDeleted = outsiderClient.Expect("Deleteforeveryone");

            await aClient.Connection.InvokeAsync("DeleteForAll", new MessageDetails { SessionId = a.Session, FromUserId = a.Id, ChatGroupId = chat, ChatId = "gone" + a.Id });

            Assert.Equal("gone" + a.Id, (await deleted)[0].GetProperty("chatId").GetString());
            await Task.Delay(300);
            Assert.False(outsiderDeleted.IsCompleted);
        }

        /// <summary>
        /// c stays offline while b, another member, gets makeadmin and then removeadmin, each with
        /// the arguments (c.Id, group).
        /// </summary>
        [Fact]
        public async Task AdminChangesReachMembers()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync(), c = await _program.UserAsync();
            long group = await _program.GroupAsync(a, b, c);
            await using Client aClient = await _program.ConnectAsync(a), bClient = await _program.ConnectAsync(b);
            Task<JsonElement[]> made = bClient.Expect("makeadmin", 2), removed = bClient.Expect("removeadmin", 2);

            await aClient.Connection.InvokeAsync("MakeAdmin", a.Session, group, c.Id);
            await aClient.Connection.InvokeAsync("RemoveAdmin", a.Session, group, c.Id);

            Assert.Equal((c.Id, group), ((await made)[0].GetInt64(), (await made)[1].GetInt64()));
            Assert.Equal((c.Id, group), ((await removed)[0].GetInt64(), (await removed)[1].GetInt64()));
        }

        /// <summary>
        /// The group starts with a and b only, and c is added through a recipient row and then
        /// removed. b is told of the addition, and c gets removeparticipant with (c.Id, group) even
        /// though it has just been removed.
        /// </summary>
        [Fact]
        public async Task ParticipantChangesReachMembersAndTheRemoved()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync(), c = await _program.UserAsync();
            long group = await _program.GroupAsync(a, b);
            await using Client aClient = await _program.ConnectAsync(a), bClient = await _program.ConnectAsync(b), cClient = await _program.ConnectAsync(c);
            Task<JsonElement[]> added = bClient.Expect("addParticipants"), removed = cClient.Expect("removeparticipant", 2);

            await aClient.Connection.InvokeAsync("Addparticipants", new List<Infos.ChatRecipient> { new Infos.ChatRecipient { ChatGroupId = group, RecipientId = c.Id } });
            await aClient.Connection.InvokeAsync("RemoveParticipants", a.Session, group, c.Id);

            // The first argument of addParticipants is the list of added rows, so [0][0] is c's
            // row.
            Assert.Equal(c.Id, (await added)[0][0].GetProperty("recipientId").GetInt64());
            Assert.Equal((c.Id, group), ((await removed)[0].GetInt64(), (await removed)[1].GetInt64()));
        }

        /// <summary>
        /// One ChatGroup that carries both a new name and a new picture goes to both hub methods,
        /// and each event passes on the field it is about.
        /// </summary>
        [Fact]
        public async Task GroupPictureAndNameChangesReachMembers()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync();
            long group = await _program.GroupAsync(a, b);
            await using Client aClient = await _program.ConnectAsync(a), bClient = await _program.ConnectAsync(b);
            Task<JsonElement[]> picture = bClient.Expect("ChangeProfileImage"), name = bClient.Expect("OnGroupNameChanged");
            Requests.ChatGroup changed = new Requests.ChatGroup { ChatGroupId = group, GroupName = "new name", PhotoUrl = "new.png" };

            await aClient.Connection.InvokeAsync("ChangeProfileImage", changed, a.Session);
            await aClient.Connection.InvokeAsync("OnGroupNameChanged", changed, a.Session);

            Assert.Equal("new.png", (await picture)[0].GetProperty("photoUrl").GetString());
            Assert.Equal("new name", (await name)[0].GetProperty("groupName").GetString());
        }

        /// <summary>
        /// OpenVideo from a to b reaches b as EnableVedio. EnableVedio for the group gives both of
        /// b's connections EnableMeeting with (group, b.Id). EnableAudio to b gives a EnableMeeting
        /// with (b.Id, a.Id).
        /// </summary>
        [Fact]
        public async Task CallsOpenAMeetingForTheParticipants()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync();
            long group = await _program.GroupAsync(a, b);
            await using Client aClient = await _program.ConnectAsync(a), bClient = await _program.ConnectAsync(b), bOther = await _program.ConnectAsync(b);
            Task<JsonElement[]> video = bClient.Expect("EnableVedio");
            // The predicates tell the group meeting from the private one by the first argument,
            // the group id or b's id, so neither event can stand in for the other.
            Task<JsonElement[]> groupMeeting = bClient.Expect("EnableMeeting", 2, args => args[0].GetInt64() == group);
            Task<JsonElement[]> otherMeeting = bOther.Expect("EnableMeeting", 2, args => args[0].GetInt64() == group);
            Task<JsonElement[]> privateMeeting = aClient.Expect("EnableMeeting", 2, args => args[0].GetInt64() == b.Id);

            await aClient.Connection.InvokeAsync("OpenVideo", new Typing { FromUserId = a.Id, ToUserId = b.Id });
            await aClient.Connection.InvokeAsync("EnableVedio", new Conference { SessionId = a.Session, FromUserId = a.Id, FromUserName = a.Name, ChatGroupId = group });
            await aClient.Connection.InvokeAsync("EnableAudio", new Conference { SessionId = a.Session, FromUserId = a.Id, ToUserId = b.Id, ToUserName = b.Name });

            Assert.Equal(a.Id, (await video)[0].GetProperty("fromUserId").GetInt64());
            Assert.Equal(b.Id, (await groupMeeting)[1].GetInt64());
            Assert.Equal(b.Id, (await otherMeeting)[1].GetInt64());
            Assert.Equal(a.Id, (await privateMeeting)[1].GetInt64());
            Assert.Contains($"\"ChannelType\":1,\"ConferenceType\":0,\"ConferenceName\":\"group{a.Id}\",\"ConferenceId\":{group}", _program.Log);
            Assert.Contains($"\"ChannelType\":0,\"ConferenceType\":0,\"ConferenceName\":\"{b.Name}\",\"ConferenceId\":{b.Id}", _program.Log);
        }

        /// <summary>
        /// The file message goes through SendMessageAndFiles, with the session as a separate
        /// argument, and must reach both of b's connections with its file name.
        /// </summary>
        [Fact]
        public async Task FilesReachTheGroupsOtherMembers()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync();
            long chat = await _program.PrivateChatAsync(a, b);
            await using Client aClient = await _program.ConnectAsync(a), bClient = await _program.ConnectAsync(b), bOther = await _program.ConnectAsync(b);
            Task<JsonElement[]> received = bClient.Expect("onMessageReceived"), otherReceived = bOther.Expect("onMessageReceived");

            await aClient.Connection.InvokeAsync("SendMessageAndFiles", new Infos.Chat { ChatGroupId = chat, FromUserId = a.Id, FileName = "report.pdf" }, a.Session);

            Assert.Equal("report.pdf", (await received)[0].GetProperty("fileName").GetString());
            Assert.Equal("report.pdf", (await otherReceived)[0].GetProperty("fileName").GetString());
        }

        /// <summary>
        /// a asks for b's chat count; only the arrival of updatechatcount at b is checked, not its
        /// content.
        /// </summary>
        [Fact]
        public async Task ChatCountReachesTheUser()
        {
            User a = await _program.UserAsync(), b = await _program.UserAsync();
            await using Client aClient = await _program.ConnectAsync(a), bClient = await _program.ConnectAsync(b);
            Task<JsonElement[]> count = bClient.Expect("updatechatcount", 0);

            await aClient.Connection.InvokeAsync("updatechatcount", b.Id);

            await count;
        }
    }
}
