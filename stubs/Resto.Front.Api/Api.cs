// Stand-in of the Front's plug-in API (not the real API): only the members that the plug-in and its
// instance call. The host program (stubs/FrontHost) sets PluginContext and implements the services.
using System;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>
    /// A plug-in the Front creates at start and disposes at the end.
    /// </summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>
    /// The Front's services as the plug-in sees them; the host sets them before it creates the plug-in.
    /// </summary>
    public static class PluginContext
    {
        private static Action<string> _shutdown;

        public static IOperationService Operations { get; private set; }
        public static INotificationService Notifications { get; private set; }
        public static ILog Log { get; private set; }
        public static IIntegrationService Integration { get; private set; }

        public static void Set(IOperationService operations, INotificationService notifications, ILog log, IIntegrationService integration, Action<string> shutdown)
        {
            Operations = operations;
            Notifications = notifications;
            Log = log;
            Integration = integration;
            _shutdown = shutdown;
        }

        /// <summary>
        /// Asks the Front to stop this plug-in.
        /// </summary>
        public static void Shutdown(string reason = null)
        {
            _shutdown?.Invoke(reason);
        }
    }

    public interface IOperationService
    {
        IDisposable AddButtonToPluginsMenu(string buttonName, Action<(IViewManager, IReceiptPrinter)> callback);
        void AddNotificationMessage(string message, string source);
        void AddWarningMessage(string message, string source);
        void AddErrorMessage(string message, string source);
        bool IsAllCafeSessionsClosed();
        ICredentials AuthenticateByPin(string pin);
        IRestaurant GetHostRestaurant();
        ITerminalsGroup GetHostTerminalsGroup();
        ITerminal GetHostTerminal();
    }

    public interface INotificationService
    {
        IObservable<(IReceiptPrinter, IViewManager)> CafeSessionClosing { get; }
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void WarnFormat(string format, params object[] args);
        void Error(string message);
        void Error(string message, Exception exception);
        void ErrorFormat(string format, params object[] args);
    }

    public interface IIntegrationService
    {
        string GetConfigsDirectoryPath();
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message, string buttonText = null);
        void ShowErrorPopup(string message);
    }

    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        Guid Id { get; }
        string Name { get; }
        string CrmId { get; }
        string Uid { get; }
        string CompanyName { get; }
        string DealerName { get; }
        string Hwid { get; }
        string DepartmentCode { get; }
        string LegalName { get; }
        string Currency { get; }
        string ServerUrl { get; }
    }

    public interface ITerminalsGroup
    {
        Guid Id { get; }
        string Name { get; }
        string ServiceMode { get; }
    }

    public interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
        bool IsMainTerminal { get; }
    }
}
