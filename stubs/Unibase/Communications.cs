// Stand-ins for the Unibase platform's settings registry and its hub client helper.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;

namespace Unibase.Configurations
{
    public static class ConfigurationRegistry
    {
        // The host's settings.
        public static IConfiguration Configuration { get; set; }
    }
}

namespace Unibase.Platform.Communications.Core
{
    public static class HubHelper
    {
        private static readonly ConcurrentDictionary<string, HubConnection> Connections = new ConcurrentDictionary<string, HubConnection>();

        // A started SignalR connection to the hub at the URL, kept for the next caller.
        public static HubConnection GetHubConnection(string url)
        {
            HubConnection connection = Connections.GetOrAdd(url, u => new HubConnectionBuilder().WithUrl(u).Build());
            lock (connection)
            {
                if (connection.State == HubConnectionState.Disconnected) connection.StartAsync().GetAwaiter().GetResult();
            }
            return connection;
        }
    }
}
