/*
 * Call kinds passed to ICallManager.CreateCallAsync, with values starting at 1.
 */
namespace UniConnect.Calls.Enums
{
    public enum CallType
    {
        Audio=1,
        Video=2
    }
}
