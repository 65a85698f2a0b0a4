/*
 * Authenticates with the configured PIN and turns any failure into an on-screen error message and
 * a null result instead of an exception.
 */
using PluginInstance.Extensions;
using PluginInstance.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using PluginInstance.Properties;
using PluginInstance.Handlers;

namespace PluginInstance.Handlers
{
    internal static class OperationsServiceExtensions
    {
        internal static ICredentials TryGetCredentials(this IOperationService operationService)
        {
            try
            {
                // Pin may already have swapped in the default PIN when the configured one is not
                // all digits.
                return operationService.AuthenticateByPin(PluginSettingsHelper.Pin);
            }
            catch (System.Exception)
            {
                operationService.AddErrorMessage(Resources.IncorrectPinInConfig, StaticDataHelper.InstanceName);
                return null;
            }
        }
    }
}
