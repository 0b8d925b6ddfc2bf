/*
 * Routes the /chathub path to ChatHub for hub setup. Each Map call builds a new list with one
 * entry.
 */
using Unibase.Dependency;
using UniConnect.Chats.Hubs;
using System.Collections.Generic;

namespace UniConnect.Chats
{
	public class ChatHubProvider : IHubProvider
	{
		public List<HubPattern> Map()
		{
			List<HubPattern> list = new List<HubPattern>();
			list.Add(new HubPattern()
			{
				Pattern = "/chathub",
				Hub = typeof(ChatHub)
			});
			return list;
		}
	}
}
