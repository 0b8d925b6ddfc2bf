/*
 * Holds one connection's chat state: which user and tenant own it, its session, whether chat is
 * open, and the active chat group.
 */
namespace UniConnect.Chats.Hubs
{
    public class ChatUser
    {
        public string ConnectionId { get; set; }
        public string UnibaseId { get; set; }
        public long UserId { get; set; }
        public string UserName { get; set; }
        public long TenantId { get; set; }
        public bool IsChatOpened { get; set; }
        public string SessionId { get; set; }
        public long ActiveChatGroupId { get; set; }
    }
}
