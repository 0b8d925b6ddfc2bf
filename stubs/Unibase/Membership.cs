// Stand-in for the Unibase platform's sign-in and membership services: an identity is the session
// row of unibasecmn_sessions with its user's name, and the users are the rows of unibasecmn_users.
using System.Collections.Generic;
using System.Threading.Tasks;
using Npgsql;
using Unibase.Data;
using Unibase.Data.Sorting;
using Unibase.Platform.Data;
using Unibase.Platform.Managers;
using Unibase.Platform.Membership.Infos;
using Unibase.Security.Principal;

namespace Unibase.Security.Principal
{
    public class AppIdentity
    {
        public long UserId { get; set; }

        public string Name { get; set; }

        public string SessionId { get; set; }
    }
}

namespace Unibase.Platform.Membership
{
    public static class IdentityRegistry
    {
        // The identity of a session, or null for an unknown one.
        public static AppIdentity GetIdentityBySessionId(string sessionId)
        {
            using NpgsqlConnection connection = Database.Open();
            using NpgsqlCommand command = new NpgsqlCommand("select s.userid, u.username from unibasecmn_sessions s left join unibasecmn_users u on u.userid = s.userid where s.sessionid = $1", connection);
            command.Parameters.Add(new NpgsqlParameter { Value = (object)sessionId ?? System.DBNull.Value, NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Text });
            using NpgsqlDataReader reader = command.ExecuteReader();
            if (!reader.Read()) return null;
            return new AppIdentity { UserId = reader.GetInt64(0), Name = reader.IsDBNull(1) ? null : reader.GetString(1), SessionId = sessionId };
        }
    }
}

namespace Unibase.Platform.Membership.Infos
{
    public class User : NBaseInfo, IInfo
    {
        public long UserId { get; set; }

        public string UserName { get; set; }

        public string PhotoUrl { get; set; }

        public string PhoneNumber { get; set; }

        public string EmailAddress { get; set; }

        public bool IsRestrictedUser { get; set; }

        public bool LoginEnabled { get; set; }

        public override string __TableName => "unibasecmn_users";

        public SortList GetDefaultSort() => new SortList();
    }
}

namespace Unibase.Platform.Membership.Managers
{
    public interface IMembershipManager : IManager
    {
        Task<SelectResponse<List<User>>> GetUsersAsync(SelectRequest request);
    }

    public class MembershipManager : BaseManager, IMembershipManager
    {
        public Task<SelectResponse<List<User>>> GetUsersAsync(SelectRequest request) => GetListAsync<User>(request);
    }
}
