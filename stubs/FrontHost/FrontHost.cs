// Stand-in of the Front, the POS program that loads plug-ins (not the real program): it does the Front's
// part and no more. It sets PluginContext with the plain services below, loads the plug-in from the
// folder given on its command line, creates it, then reads commands from standard input: a button's
// number presses it, "close" closes the cafe session, "quit" or the end of input disposes the plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                Console.WriteLine("Usage: FrontHost.exe <plug-in folder>");
                return 1;
            }
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                Console.WriteLine($"[FRONT] Unhandled exception, the Front restarts: {((Exception)e.ExceptionObject).Message}");

            var pluginFolder = Path.GetFullPath(args[0]);
            var front = new FrontContext(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FrontData"), Path.GetFileName(pluginFolder));
            var plugin = CreatePlugin(pluginFolder);
            if (plugin == null)
            {
                Console.WriteLine($"[FRONT] No plug-in found in '{pluginFolder}'");
                return 1;
            }

            string line = null;
            while (!front.IsShutdownRequested && (line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (int.TryParse(line.Trim(), out var number))
                    front.Operations.Press(number);
                else if (line.Trim() == "close")
                    front.Operations.CloseCafeSession();
                else
                    front.Operations.PrintMenu();
            }

            if (front.IsShutdownRequested)
                Console.WriteLine($"[FRONT] Plug-in requested shutdown: {front.ShutdownReason}");
            plugin.Dispose();
            Console.WriteLine("[FRONT] Plug-in disposed");
            return 0;
        }

        /// <summary>
        /// Creates the first IFrontPlugin found in the DLLs of the plug-in folder.
        /// </summary>
        private static IFrontPlugin CreatePlugin(string pluginFolder)
        {
            foreach (var file in Directory.GetFiles(pluginFolder, "*.dll"))
            {
                var assembly = Assembly.LoadFrom(file);
                if (!assembly.GetReferencedAssemblies().Any(x => x.Name == typeof(IFrontPlugin).Assembly.GetName().Name))
                    continue;

                var type = assembly.GetExportedTypes().FirstOrDefault(x => typeof(IFrontPlugin).IsAssignableFrom(x) && !x.IsAbstract);
                if (type != null)
                {
                    Console.WriteLine($"[FRONT] Starting plug-in {type.FullName} from '{file}'");
                    return (IFrontPlugin)Activator.CreateInstance(type);
                }
            }
            return null;
        }
    }

    /// <summary>
    /// The Front's services, set into PluginContext when created.
    /// </summary>
    public class FrontContext
    {
        public FrontContext(string dataFolder, string pluginFolderName)
        {
            Operations = new HostOperations();
            Notifications = new HostNotifications();
            Log = new HostLog();
            Integration = new HostIntegration(Path.Combine(dataFolder, "CashServer", "PluginConfigs", pluginFolderName));
            Operations.Notifications = Notifications;
            PluginContext.Set(Operations, Notifications, Log, Integration, reason =>
            {
                ShutdownReason = reason;
                IsShutdownRequested = true;
            });
        }

        public HostOperations Operations { get; }
        public HostNotifications Notifications { get; }
        public HostLog Log { get; }
        public HostIntegration Integration { get; }
        public bool IsShutdownRequested { get; private set; }
        public string ShutdownReason { get; private set; }
    }

    public class HostLog : ILog
    {
        public List<string> Lines { get; } = new List<string>();

        public void Info(string message) => Write("INFO", message);
        public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args));
        public void Warn(string message) => Write("WARN", message);
        public void WarnFormat(string format, params object[] args) => Write("WARN", string.Format(format, args));
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", $"{message}: {exception}");
        public void ErrorFormat(string format, params object[] args) => Write("ERROR", string.Format(format, args));

        private void Write(string level, string message)
        {
            lock (Lines)
                Lines.Add($"[{level}] {message}");
            Console.WriteLine($"[LOG {level}] {message}");
        }
    }

    public class HostOperations : IOperationService
    {
        private readonly List<(string Name, Action<(IViewManager, IReceiptPrinter)> Callback)> _buttons = new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();
        /// <summary>
        /// Fixed PIN table: only these PINs authenticate and any other throws, whereas the real
        /// Front checks PINs against its own users.
        /// </summary>
        private readonly Dictionary<string, string> _usersByPin = new Dictionary<string, string> { { "12344321", "Administrator" }, { "1111", "Cashier" } };
        private bool _isCafeSessionClosed;

        public HostNotifications Notifications { get; set; }
        public HostViewManager ViewManager { get; } = new HostViewManager();
        public List<string> Messages { get; } = new List<string>();

        public List<string> Buttons
        {
            get { lock (_buttons) return _buttons.Select(x => x.Name).ToList(); }
        }

        public IDisposable AddButtonToPluginsMenu(string buttonName, Action<(IViewManager, IReceiptPrinter)> callback)
        {
            var button = (buttonName, callback);
            lock (_buttons)
                _buttons.Add(button);
            Console.WriteLine($"[FRONT] Menu button added: {buttonName}");
            return Disposable.Create(() =>
            {
                lock (_buttons)
                    _buttons.Remove(button);
            });
        }

        public void PrintMenu()
        {
            var buttons = Buttons;
            for (int i = 0; i < buttons.Count; i++)
                Console.WriteLine($"[FRONT] {i + 1}: {buttons[i]}");
            Console.WriteLine("[FRONT] Commands: a button's number, close, quit");
        }

        /// <summary>
        /// Presses the button with this number (from 1) of the plug-ins menu.
        /// </summary>
        public void Press(int number)
        {
            Action<(IViewManager, IReceiptPrinter)> callback;
            lock (_buttons)
                callback = number > 0 && number <= _buttons.Count ? _buttons[number - 1].Callback : null;
            if (callback == null)
            {
                Console.WriteLine($"[FRONT] No button {number}");
                return;
            }
            callback((ViewManager, new HostReceiptPrinter()));
        }

        public void Press(string buttonName)
        {
            Press(Buttons.IndexOf(buttonName) + 1);
        }

        /// <summary>
        /// Closes the cafe session: every session is closed from now on.
        /// </summary>
        public void CloseCafeSession()
        {
            // The stub has no way to open a session again, so after "close"
            // IsAllCafeSessionsClosed stays true for the rest of the run.
            _isCafeSessionClosed = true;
            Console.WriteLine("[FRONT] Cafe session closed");
            Notifications.Closing.OnNext((new HostReceiptPrinter(), ViewManager));
        }

        public void AddNotificationMessage(string message, string source) => AddMessage("NOTIFICATION", message, source);
        public void AddWarningMessage(string message, string source) => AddMessage("WARNING", message, source);
        public void AddErrorMessage(string message, string source) => AddMessage("ERROR", message, source);

        private void AddMessage(string kind, string message, string source)
        {
            lock (Messages)
                Messages.Add($"{kind}: {message}");
            Console.WriteLine($"[FRONT {kind}] {source}: {message}");
        }

        public bool IsAllCafeSessionsClosed() => _isCafeSessionClosed;

        public ICredentials AuthenticateByPin(string pin)
        {
            if (pin == null || !_usersByPin.TryGetValue(pin, out var user))
                throw new UnauthorizedAccessException("Unknown PIN");
            return new HostCredentials(user);
        }

        public IRestaurant GetHostRestaurant() => new HostRestaurant();
        public ITerminalsGroup GetHostTerminalsGroup() => new HostTerminalsGroup();
        public ITerminal GetHostTerminal() => new HostTerminal();
    }

    public class HostNotifications : INotificationService
    {
        public Subject<(IReceiptPrinter, IViewManager)> Closing { get; } = new Subject<(IReceiptPrinter, IViewManager)>();
        public IObservable<(IReceiptPrinter, IViewManager)> CafeSessionClosing => Closing;
    }

    public class HostIntegration : IIntegrationService
    {
        private readonly string _configsDirectoryPath;

        public HostIntegration(string configsDirectoryPath)
        {
            _configsDirectoryPath = configsDirectoryPath;
            Directory.CreateDirectory(configsDirectoryPath);
        }

        public string GetConfigsDirectoryPath() => _configsDirectoryPath;
    }

    public class HostViewManager : IViewManager
    {
        public List<string> Popups { get; } = new List<string>();

        public void ShowOkPopup(string title, string message, string buttonText = null) => Show($"{title}: {message}");
        public void ShowErrorPopup(string message) => Show($"Error: {message}");

        private void Show(string text)
        {
            lock (Popups)
                Popups.Add(text);
            Console.WriteLine($"[FRONT POPUP] {text}");
        }
    }

    public class HostReceiptPrinter : IReceiptPrinter
    {
    }

    public class HostCredentials : ICredentials
    {
        public HostCredentials(string userName) => UserName = userName;
        public string UserName { get; }
    }

    public class HostRestaurant : IRestaurant
    {
        /// <summary>
        /// Fixed data, identical on every machine except Hwid, in place of the data of the
        /// restaurant the real Front is connected to.
        /// </summary>
        public Guid Id { get; } = new Guid("6d7f1b1e-4f7e-4c1a-9a53-1e0c2f3a4b01");
        public string Name => "Sample restaurant";
        public string CrmId => "1000";
        public string Uid => "sample-uid";
        public string CompanyName => "Sample company";
        public string DealerName => "Sample dealer";
        public string Hwid => Environment.MachineName;
        public string DepartmentCode => "001";
        public string LegalName => "Sample legal entity";
        public string Currency => "RUB";
        public string ServerUrl => "http://localhost:8080/resto";
    }

    public class HostTerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; } = new Guid("6d7f1b1e-4f7e-4c1a-9a53-1e0c2f3a4b02");
        public string Name => "Main group";
        public string ServiceMode => "Table";
    }

    public class HostTerminal : ITerminal
    {
        public Guid Id { get; } = new Guid("6d7f1b1e-4f7e-4c1a-9a53-1e0c2f3a4b03");
        public string Name => Environment.MachineName;
        public bool IsMainTerminal => true;
    }
}
