/*
 * Runs the updater executable as a hidden child process, passing one request as JSON on its
 * command line, then reads its standard output line by line until a matching response appears.
 * Every line read is routed to the plugin log, and lines with user-message tags are also shown in
 * Front. The response line is deserialized and its payload converted to the requested type. The
 * call blocks until that response arrives or the output ends.
 */
using System.Diagnostics;
using Data.DTOs;
using Data.Helpers;
using Data.Helpers.V1;
using Data.Abstractions;
using Data.Enums;
using Data.Extentions;
using Resto.Front.Api;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;

namespace Get.Front.SamplePlugin.Services
{
    internal class ConsoleAppHandler: IConsoleAppHandler
    {
        private readonly IPluginLogger _logger;

        public ConsoleAppHandler(IPluginLogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Sends the request as a SET message. A line counts as the response when it contains both
        /// the method and the GET type in double quotes, a text test made before the full JSON
        /// parse. Returns default(V) when the output ends without such a line or when the response
        /// carries no Data.
        /// </summary>
        public V LaunchConsoleAppUpdater<V>(ConsoleAppMethod method, IConsoleAppMessageData obj) where V : IConsoleAppMessageData
        {
            ConsoleAppMessageInfo consoleAppMessageInfo = new(ConsoleAppMessageType.SET, method, obj);

            ProcessStartInfo processStartInfo = new();

            processStartInfo.FileName = SettingsHelper.UpdaterFileFullName;
            processStartInfo.RedirectStandardOutput = true;

            // QuoteArgument makes the JSON reach the child as a single argument after --data,
            // despite its quotes and spaces.
            processStartInfo.Arguments = $"--data {QuoteArgument(JsonSerializer.Serialize(consoleAppMessageInfo, JsonHelper.JsonSerializerOptions))}";
            processStartInfo.UseShellExecute = false;
            processStartInfo.CreateNoWindow = true;

            using Process process = Process.Start(processStartInfo);
            using StreamReader output = process.StandardOutput;
            
            while (!process.StandardOutput.EndOfStream)
            {
                string logCandidate = output?.ReadLine();

                if (logCandidate == null)
                {
                    _logger.Warn("Line is null");
                    continue;
                }
                LoggingConsoleMessage(logCandidate);
                if (logCandidate.Contains($"\"{method}\"") && logCandidate.Contains($"\"{ConsoleAppMessageType.GET}\""))
                {
                    ConsoleAppMessageInfo updaterMessageInfoResponse = JsonSerializer.Deserialize<ConsoleAppMessageInfo>(logCandidate, JsonHelper.JsonSerializerOptions);

                    if (updaterMessageInfoResponse?.Data == null)
                    {
                        break;
                    }
                    return updaterMessageInfoResponse.Data.Deserialize<V>();
                }
                continue;
            }

            _logger.Warn("Process has exited");

            return default;
        }

        /// <summary>
        /// Builds one command-line argument by the Windows parsing rules. Backslashes stay as they
        /// are unless a quote follows; before a quote they are doubled and one more escapes the
        /// quote. Trailing backslashes are doubled so the closing quote still ends the argument.
        /// Example: a\"b becomes "a\\\"b", and c:\dir\ becomes "c:\dir\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                builder.Append(c);
                backslashes = 0;
            }
            builder.Append('\\', backslashes * 2);
            return builder.Append('"').ToString();
        }

        private void LoggingConsoleMessage(string message)
        {
            // The tags are tested in this order. [INFO] does not match [INFO_MESSAGE], because
            // there the closing bracket does not follow INFO directly. A tag is removed only
            // together with the space after it, and untagged lines, the JSON response included,
            // are logged as info.
            if (message.Contains("[INFO]"))
            {
                _logger.Info(message.Replace("[INFO] ", ""));
                return;
            }
            if (message.Contains("[WARN]"))
            {
                _logger.Warn(message.Replace("[WARN] ", ""));
                return;
            }
            if (message.Contains("[ERROR]"))
            {
                _logger.Error(message.Replace("[ERROR] ", ""));
                return;
            }
            if (message.Contains("[INFO_MESSAGE]"))
            {
                message = GetDecodedString(message.Replace("[INFO_MESSAGE] ", ""));
                _logger.Info(message);
                PluginContext.Operations.AddNotificationMessage(message, SettingsHelper.PluginName);
                return;
            }
            if (message.Contains("[WARN_MESSAGE]"))
            {
                message = GetDecodedString(message.Replace("[WARN_MESSAGE] ", ""));
                _logger.Warn(message);
                PluginContext.Operations.AddWarningMessage(message, SettingsHelper.PluginName);
                return;
            }
            if (message.Contains("[ERROR_MESSAGE]"))
            {
                message = GetDecodedString(message.Replace("[ERROR_MESSAGE] ", ""));
                _logger.Error(message);
                PluginContext.Operations.AddErrorMessage(message, SettingsHelper.PluginName);
                return;
            }
            _logger.Info(message);
        }

        /// <summary>
        /// Reinterprets the text by taking its code page 1251 bytes and reading them back as CP866;
        /// used only for the messages shown to the user.
        /// </summary>
        private string GetDecodedString(string text)
        {
            var bytes = Encoding.GetEncoding(1251).GetBytes(text);
            return Encoding.GetEncoding("CP866").GetString(bytes);
        }
    }
}
