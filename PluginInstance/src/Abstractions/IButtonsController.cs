/*
 * Disposable contract for creating buttons and showing plugin settings from a view-manager tuple.
 */
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System;

namespace PluginInstance.Abstractions
{
    internal interface IButtonsController : IDisposable
    {
        void CreateButtons();
        void ShowPluginSettings((IViewManager viewManager, IReceiptPrinter) tuple);
    }
}
