/*
 * Shared xUnit fixture that starts the web program once, lets tests seed users straight into
 * PostgreSQL, and drives chats through both the chat manager and the SignalR hub. InitializeAsync
 * must run first: it picks the port and URL, redirects console output into the log, starts the app
 * and seeds the id counter that UserAsync draws from. Chat helpers act as a User, whose session id
 * is turned into an identity for each request. ConnectAsync announces a user on /chathub, and
 * Client.Expect waits for a matching hub notice.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Unibase.Configurations;
using Unibase.Platform.Data;
using Unibase.Platform.Membership;
using UniConnect.Chats.Managers;
using UniConnect.Chats.Packets;
using UniConnect.Objects.Hubs;
using Infos = UniConnect.Chats.Infos;
using Requests = UniConnect.Chats.Requests;

namespace UniConnect.Tests
{
    /// <summary>
    /// Test classes marked with the "program" collection share this one fixture instance, so the
    /// app is started once for all of them.
    /// </summary>
    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }

    public record User(long Id, string Name, string Session)
    {
        /// <summary>
        /// The identity is looked up by session on every call, so the session row that UserAsync
        /// inserts must exist before a request is built.
        /// </summary>
        public ActionRequest NewActionRequest() => new ActionRequest { Identity = IdentityRegistry.GetIdentityBySessionId(Session) };

        public SelectRequest NewSelectRequest() => new SelectRequest { Identity = IdentityRegistry.GetIdentityBySessionId(Session) };
    }

    // The program started as its users start it (its own Program, settings from its appsettings.json),
    // on a free loopback port, with its standard output kept as its log. The tests insert their own users.
    public class ProgramFixture : IAsyncLifetime
    {
        private readonly StringWriter _log = new StringWriter();
        private TextWriter _output;
        private WebApplication _app;
        /// <summary>
        /// Last id handed out; UserAsync bumps it with Interlocked so tests running in parallel
        /// never get the same id.
        /// </summary>
        private long _lastId;

        // The users made here keep under LongIdBase, so LongIdBase + a.Id is free and holds a's id.
        public const long LongIdBase = 1_000_000_000;

        public string Url { get; private set; }

        /// <summary>
        /// A new ChatBroker is built on each access, so every call gets a fresh manager.
        /// </summary>
        public IChatManager Chats => new ChatBroker().GetChatManager();

        public string Log
        {
            // TextWriter.Synchronized locks the writer itself on each write, so locking _output
            // here keeps a snapshot from splitting a write.
            get { lock (_output) return _log.ToString(); }
        }

        public async Task InitializeAsync()
        {
            // Port 0 lets the OS pick a free port; the listener is closed before the app binds it,
            // so the port is only presumed still free.
            using (TcpListener listener = new TcpListener(IPAddress.Loopback, 0))
            {
                listener.Start();
                Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            }
            _output = TextWriter.Synchronized(_log);
            Console.SetOut(_output);
            // Kestrel binds the URL without its trailing slash, while --currenturl gets the full
            // URL with it.
            _app = Program.Build(new[] { "--urls=" + Url.TrimEnd('/'), "--currenturl=" + Url });
            await _app.StartAsync();
            // Ids start 1000 above the highest existing id under LongIdBase; coalesce turns an
            // empty table into 0, so the first user is then 1001.
            _lastId = Convert.ToInt64(await ScalarAsync("select coalesce(max(userid), 0) from unibasecmn_users where userid < $1", LongIdBase)) + 1000;
        }

        public async Task DisposeAsync() => await _app.DisposeAsync();

        public async Task<object> ScalarAsync(string sql, params object[] values)
        {
            await using NpgsqlConnection connection = new NpgsqlConnection(ConfigurationRegistry.Configuration.GetConnectionString("Unibase"));
            await connection.OpenAsync();
            await using NpgsqlCommand command = new NpgsqlCommand(sql, connection);
            // Parameters are unnamed, so they bind by position to $1, $2 and so on in the SQL.
            foreach (object value in values) command.Parameters.Add(new NpgsqlParameter { Value = value });
            // Returns the first column of the first row, or null when the statement returns no
            // rows, as with the inserts here.
            return await command.ExecuteScalarAsync();
        }

        // A user with a sign-in session, who is also a contact and an employee.
        public async Task<User> UserAsync(bool restricted = false, long? userId = null)
        {
            long id = userId ?? Interlocked.Increment(ref _lastId);
            User user = new User(id, "user" + id, Guid.NewGuid().ToString());
            // The data-modifying CTEs insert the user, contact and employee rows in one statement;
            // the contact and employee inserts list no columns and fill them by position.
            await ScalarAsync("with u as (insert into unibasecmn_users (userid, username, isrestricteduser) values ($1, $2, $3)),"
                + " c as (insert into galmeliocrm_contacts values ($1, $2)) insert into galmeliocrm_employees values ($1)", id, user.Name, restricted);
            await ScalarAsync("insert into unibasecmn_sessions values ($1, $2)", user.Session, id);
            return user;
        }

        public async Task<long> PrivateChatAsync(User one, User other) =>
            (await Chats.GetOrCreateChatGroupAsync(one.NewActionRequest(), one.Id, other.Id)).Result.ChatGroupId;

        public async Task<long> GroupAsync(User creator, params User[] members)
        {
            Requests.ChatGroup group = new Requests.ChatGroup
            {
                GroupName = "group" + creator.Id,
                Users = members.Prepend(creator).Select(u => new Requests.ChatRecipient { RecipientId = u.Id }).ToList()
            };
            return (await Chats.SaveChatGroupAsync(creator.NewActionRequest(), group)).Result.ChatGroupId;
        }

        public async Task<string> SendAsync(User from, long chatGroupId, string message)
        {
            Requests.Chat chat = new Requests.Chat { ChatGroupId = chatGroupId, FromUserId = from.Id, Message = message, MessageType = 1 };
            return (await Chats.SaveChatAsync(from.NewActionRequest(), chat)).Result.ChatId;
        }

        public async Task<Infos.ChatRecipient> RecipientAsync(long chatGroupId, User user) =>
            (await Chats.GetChatRecipientAsync(user.NewSelectRequest(), chatGroupId, user.Id)).Result;

        public async Task<Infos.Chat> ChatAsync(string chatId) =>
            (await Chats.GetChatAsync(new SelectRequest(), chatId)).Result;

        public async Task<Client> ConnectAsync(User user)
        {
            HubConnection connection = new HubConnectionBuilder().WithUrl(Url + "chathub").Build();
            await connection.StartAsync();
            await connection.InvokeAsync("UserConnected", new Connect { UserId = user.Id, UserName = user.Name, UnibaseId = user.Id.ToString(), SessionId = user.Session });
            return new Client(connection);
        }

        public static async Task WaitForAsync(Func<Task<bool>> condition)
        {
            // Polls up to 100 times, 100 ms apart (about ten seconds), then checks once more so a
            // timeout shows up as a failed assertion.
            for (int i = 0; i < 100 && !await condition(); i++) await Task.Delay(100);
            Assert.True(await condition());
        }
    }

    // A SignalR client of /chathub, announced through UserConnected.
    public sealed class Client : IAsyncDisposable
    {
        public Client(HubConnection connection)
        {
            Connection = connection;
        }

        public HubConnection Connection { get; }

        // The first notice of the method (with that many arguments) that passes the check, from now on.
        public Task<JsonElement[]> Expect(string method, int arguments = 1, Func<JsonElement[], bool> check = null)
        {
            // Continuations run asynchronously, so the awaiting test does not continue on the
            // SignalR handler's thread.
            TaskCompletionSource<JsonElement[]> received = new TaskCompletionSource<JsonElement[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Each argument is deserialized as a JsonElement; the handler stays registered, and
            // once the task is set, later matches do nothing because TrySetResult only succeeds
            // once.
            Connection.On(method, Enumerable.Repeat(typeof(JsonElement), arguments).ToArray(), args =>
            {
                JsonElement[] values = args.Cast<JsonElement>().ToArray();
                if (check is null || check(values)) received.TrySetResult(values);
                return Task.CompletedTask;
            });
            // Fails with a TimeoutException if no matching notice arrives within ten seconds.
            return received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        public ValueTask DisposeAsync() => Connection.DisposeAsync();
    }
}
