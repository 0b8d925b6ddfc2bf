/*
 * A member-less marker interface that packet classes such as Conference implement.
 */
namespace UniConnect.Chats.Providers
{
	public interface IPacket
	{
	}
}
