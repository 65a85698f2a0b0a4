/*
 * Holds one static service provider that registers the button, config and logger services as
 * singletons, so each GetService call for an interface returns the same instance. Initialize must
 * run before either getter, which otherwise throws.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using PluginInstance.Abstractions;
using PluginInstance.Services;

namespace PluginInstance.Helpers
{
    public static class DependencyInjectionHelper
    {
        private static IServiceProvider _serviceProvider;

        public static void Initialize()
        {
            var serviceCollection = new ServiceCollection();
            serviceCollection.AddSingleton<IButtonsController, ButtonsService>()
                    .AddSingleton<IPluginConfig, ConfigService>()
                    .AddSingleton<IPluginLogger, LoggingService>();

            // Calling Initialize again replaces the provider, so later lookups get new singleton
            // instances.
            _serviceProvider = serviceCollection.BuildServiceProvider();
        }

        public static T GetService<T>()
        {
            if (_serviceProvider == null)
            {
                throw new InvalidOperationException("DI container has not been initialized. Call DIContainer.Initialize before using it.");
            }

            return _serviceProvider.GetService<T>();
        }

        public static T GetScopedService<T>()
        {
            if (_serviceProvider == null)
            {
                throw new InvalidOperationException("DI container has not been initialized. Call DIContainer.Initialize before using it.");
            }

            var scope = _serviceProvider.CreateScope();
            return scope.ServiceProvider.GetService<T>();
        }
    }
}
