/*
 * Gives hub code a way to get the chat manager: GetChatManager resolves IChatManager from the
 * static DependencyConfig container on each call. An IServiceProvider can be passed to the
 * constructor and is kept in a field.
 */
using Newtonsoft.Json;
using Unibase.Dependency;
using UniConnect.Calls.Managers;
using UniConnect.Chats.Managers;
using UniConnect.Chats.Packets;
using UniConnect.Chats.Providers;
using UniConnect.Chats.Requests;
using Microsoft.AspNetCore.SignalR;
using System;
using System.Collections.Concurrent;
using Chat = UniConnect.Chats.Requests.Chat;

namespace UniConnect.Objects.Hubs
{
    public class ChatBroker
    {
        private IServiceProvider _serviceProvider = null;

        public ChatBroker()
        {
        }

        public ChatBroker(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IChatManager GetChatManager()
        {
            return DependencyConfig.Resolve<IChatManager>();
        }
    }
}
