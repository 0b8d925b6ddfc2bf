/*
 * Builds and runs the web host: the configuration is published globally, then this assembly is
 * scanned once by reflection for dependency providers and hub providers. Dependency providers fill
 * the shared container before the app is built; hub providers are asked for hub-to-route pairs
 * after building.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Unibase.Configurations;
using Unibase.Dependency;

namespace UniConnect
{
    // The platform host's part: the settings, every IDependencyProvider, SignalR with every
    // IHubProvider's hubs mapped; then it serves.
    public class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            // Set before any provider runs, so providers reading ConfigurationRegistry see these
            // settings.
            ConfigurationRegistry.Configuration = builder.Configuration;

            // Only concrete classes of this assembly; the true flag below also permits non-public
            // parameterless constructors.
            Type[] types = typeof(Program).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract).ToArray();
            foreach (Type type in types.Where(t => typeof(IDependencyProvider).IsAssignableFrom(t)))
                ((IDependencyProvider)Activator.CreateInstance(type, true)).BuildContainer(DependencyConfig.Container);

            // Must precede Build, since services cannot be added afterwards.
            builder.Services.AddSignalR();
            WebApplication app = builder.Build();

            // MapHub is generic and hub types are only known at runtime, so each call is closed
            // with MakeGenericMethod and invoked statically.
            MethodInfo mapHub = typeof(HubEndpointRouteBuilderExtensions).GetMethod("MapHub", new[] { typeof(IEndpointRouteBuilder), typeof(string) });
            foreach (Type type in types.Where(t => typeof(IHubProvider).IsAssignableFrom(t)))
                foreach (HubPattern pattern in ((IHubProvider)Activator.CreateInstance(type, true)).Map())
                    mapHub.MakeGenericMethod(pattern.Hub).Invoke(null, new object[] { app, pattern.Pattern });
            return app;
        }
    }
}
