/*
 * Holds one static service provider for the plugin and resolves services from it. Initialize
 * builds the base set of services. Once the licence type is known, ReInitialize replaces the
 * provider with the base set plus the instance handler and a licence-dependent update service.
 * GetService and GetScopedService throw until one of the two has run.
 */
using System;
using Data;
using Data.Abstractions;
using Data.Enums;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Services;
using Get.Front.SamplePlugin.Services.Updaters;
using Microsoft.Extensions.DependencyInjection;

namespace Get.Front.SamplePlugin.Helpers
{
    internal static class DependencyInjectionHelper
    {
        /// <summary>
        /// Replaced on each rebuild rather than merged, so singletons resolved from an earlier
        /// provider are separate from those of the new one.
        /// </summary>
        private static IServiceProvider _serviceProvider;

        /// <summary>
        /// Services needed before the licence is known.
        /// </summary>
        public static void Initialize()
        {
            _serviceProvider = CreateServiceCollection().BuildServiceProvider();
        }

        /// <summary>
        /// Rebuilds the container for the licence type, adding the update service and the instance handler:
        /// the extended licence updates through the server, every other type through the repository.
        /// </summary>
        public static void ReInitialize(LicenseType licenseType)
        {
            var serviceCollection = CreateServiceCollection();
            serviceCollection.AddSingleton<IPluginInstanceHandler, MefPluginInstanceHandler>();
            // Example: extended registers ServerConnector and ServerUpdateService; unknown,
            // unlicensed and standard all get RepositoryAutoUpdateService.
            if (licenseType == LicenseType.extended)
            {
                serviceCollection.AddSingleton<IServerConnector, ServerConnector>()
                        .AddSingleton<IUpdateService, ServerUpdateService>();
            }
            else
            {
                serviceCollection.AddSingleton<IUpdateService, RepositoryAutoUpdateService>();
            }

            _serviceProvider = serviceCollection.BuildServiceProvider();
        }

        public static T GetService<T>()
        {
            if (_serviceProvider == null)
            {
                throw new InvalidOperationException("DI container has not been initialized. Call DIContainer.Initialize before using it.");
            }

            // Returns null, not an exception, when T is not registered.
            return _serviceProvider.GetService<T>();
        }

        public static T GetScopedService<T>()
        {
            if (_serviceProvider == null)
            {
                throw new InvalidOperationException("DI container has not been initialized. Call DIContainer.Initialize before using it.");
            }

            // Each call opens a new scope, so scoped services differ between calls while
            // singletons are still shared.
            var scope = _serviceProvider.CreateScope();
            return scope.ServiceProvider.GetService<T>();
        }

        private static IServiceCollection CreateServiceCollection()
        {
            // One logger instance is registered under both interfaces, so IPluginLogger and
            // ILoggerService resolve to the same object. Each rebuild creates a new logger.
            var logger = new IikoSdkPluginLoggingService();
            var serviceCollection = new ServiceCollection();
            // IExternalServiceClient is transient, so each resolve gets its own client with its
            // own HttpClient.
            serviceCollection.AddSingleton<IPluginLogger>(logger)
                    .AddSingleton<ILoggerService>(logger)
                    .AddSingleton<ISystemHandler, SystemHandler>()
                    .AddTransient<IExternalServiceClient, ExternalServiceClient>()
                    .AddSingleton<ILicenseService, LicenseService>()
                    .AddSingleton<IConsoleAppHandler, ConsoleAppHandler>()
                    .AddSingleton<IFileRepositoryService, FileRepositoryService>();
            return serviceCollection;
        }
    }
}
