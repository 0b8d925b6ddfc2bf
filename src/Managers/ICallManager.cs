/*
 * Starts calls, either from a CallType alone or from a Conference request object.
 */
using System.Threading.Tasks;
using Unibase.Core.Helpers.Conference.Requests;
using Unibase.Platform.Managers;
using UniConnect.Calls.Enums;

namespace UniConnect.Calls.Managers
{
    public interface ICallManager : IManager
    {
        Task CreateCallAsync(CallType callType);
        Task CreateCallAsync(Conference obj);
    }
}
