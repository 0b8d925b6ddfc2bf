/*
 * Registers the chat and call managers with the Unibase container, mapping IChatManager to
 * Managers.ChatManager and ICallManager to CallManager.
 */
using Unibase.Dependency;
using UniConnect.Calls.Enums;
using UniConnect.Calls.Managers;
using UniConnect.Chats.Managers;
using UniConnect.Chats.Packets;
using UniConnect.Chats.Requests;
using UniConnect.Chats.Providers;

namespace UniConnect.Chats
{
	internal class ChatDependencyProvider : IDependencyProvider
	{
		public void BuildContainer(IUnibaseContainer container)
		{
			container.RegisterType<IChatManager, Managers.ChatManager>();
			container.RegisterType<ICallManager, CallManager>();
		}
	}
}
