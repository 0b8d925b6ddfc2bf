// Stand-in for the Unibase platform's dependency registry and the providers that fill it. It hands
// on to Microsoft.Extensions.DependencyInjection; the host has each IDependencyProvider build it
// through DependencyConfig.Container, and the stand-ins below register themselves.
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Unibase.Platform.Membership.Managers;
using Unibase.Platform.Reminders.Managers;

namespace Unibase.Dependency
{
    public interface IUnibaseContainer
    {
        void RegisterType<TFrom, TTo>() where TFrom : class where TTo : class, TFrom;
    }

    public interface IDependencyProvider
    {
        void BuildContainer(IUnibaseContainer container);
    }

    public class HubPattern
    {
        public string Pattern { get; set; }

        public Type Hub { get; set; }
    }

    public interface IHubProvider
    {
        List<HubPattern> Map();
    }

    public static class DependencyConfig
    {
        private static readonly ServiceCollection Services = new ServiceCollection();
        private static IServiceProvider _provider;

        static DependencyConfig()
        {
            Container.RegisterType<IReminderManager, ReminderManager>();
            Container.RegisterType<IMembershipManager, MembershipManager>();
        }

        public static IUnibaseContainer Container { get; } = new ServiceContainer();

        public static T Resolve<T>()
        {
            lock (Services)
            {
                _provider ??= Services.BuildServiceProvider();
                return _provider.GetService<T>();
            }
        }

        private class ServiceContainer : IUnibaseContainer
        {
            public void RegisterType<TFrom, TTo>() where TFrom : class where TTo : class, TFrom
            {
                lock (Services)
                {
                    Services.AddTransient<TFrom, TTo>();
                    _provider = null;
                }
            }
        }
    }
}
