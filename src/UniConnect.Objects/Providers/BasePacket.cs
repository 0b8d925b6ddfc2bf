/*
 * Base of the packet classes, supplying their shared SessionId property.
 */
using Newtonsoft.Json;

namespace UniConnect.Chats.Providers
{
	public class BasePacket
	{
		public string SessionId { get; set; }

	}
}
