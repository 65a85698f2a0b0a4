using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Get.Front.SamplePlugin.Dtos;
using Get.Front.SamplePlugin.Helpers;
using Get.Front.SamplePlugin.Services;
using Xunit;
using static SamplePlugin.Tests.TestHost;

namespace SamplePlugin.Tests
{
    public class InstanceTests
    {
        /// <summary>
        /// Tests expect this JSON to be written unchanged to the instance's config file.
        /// </summary>
        private const string Config = "{\"Pin\":\"1111\"}";

        [Fact]
        public async Task InitTakesConfigAndAddsButtons()
        {
            using var handler = await StartInstanceHandler(InstanceRule("1.0.0.0", "v8"));
            // The handler is subscribed before the start, so its config request gets this text
            // under the instance name "PluginInstance".
            handler.OnNeedConfigInstance += (sender, e) => e.Config = new InstanceConfigurations { { "PluginInstance", Config } };

            Assert.True(handler.TryStartInstance());

            Assert.Equal(Config, File.ReadAllText(InstanceConfigPath));
            // Instance buttons carry the instance name as a prefix. Pressing the main plug-in's
            // Execute button must reach the instance and log the call.
            Assert.Contains("PluginInstance: Settings", Front.Operations.Buttons);
            Front.Operations.Press("SamplePlugin: Execute");
            Assert.Contains("[INFO] PluginInstance_Execute", Front.Log.Lines);
        }

        [Fact]
        public async Task SettingsEditorSaveChecksChangedPin()
        {
            using var handler = await StartInstanceHandler(InstanceRule("1.0.0.0", "v8"));
            handler.TryStartInstance();
            // Press is expected to return only after the settings form closes, so the edits are
            // made from Application.Idle, which runs inside the form's message loop. The handler
            // finds the open form, types PIN 5555 and clicks Save.
            EventHandler onIdle = null;
            onIdle = (sender, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault();
                if (form == null)
                    return;
                // Unsubscribed before acting, so the edit and the click happen once and do not
                // repeat on later idle events.
                Application.Idle -= onIdle;
                form.Controls.Find("Pin", true).Single().Text = "5555";
                ((Button)form.Controls.Find("Save", true).Single()).PerformClick();
            };
            Application.Idle += onIdle;

            Front.Operations.Press("PluginInstance: Settings");

            // The saved file is expected to have a space after the colon. PIN 5555 must fail the
            // authorization check, which gives both a Front error message and a log line.
            Assert.Contains("\"Pin\": \"5555\"", File.ReadAllText(InstanceConfigPath));
            Assert.Contains("ERROR: Incorrect PIN in the plug-in's settings", Front.Operations.Messages);
            Assert.Contains("[ERROR] Incorrect authorization data after updating data in configuration settings.", Front.Log.Lines);
        }

        [Fact]
        public async Task BadPinReadsDefault()
        {
            using var handler = await StartInstanceHandler(InstanceRule("1.0.0.0", "v8"));
            // The PIN is not a number, and FullLog is an object whose Text is "True". The instance
            // must fall back to PIN 12344321 and still read FullLog as true.
            handler.OnNeedConfigInstance += (sender, e) => e.Config = new InstanceConfigurations
            {
                { "PluginInstance", "{\"Pin\":\"12a4\",\"FullLog\":{\"Text\":\"True\",\"Key\":\"0\"}}" }
            };
            handler.TryStartInstance();

            Assert.Equal("12344321", ReadInstanceSetting(handler, "Pin"));
            Assert.Contains("ERROR: The PIN in the plug-in's settings is not a number: the default PIN is used", Front.Operations.Messages);
            Assert.True((bool)ReadInstanceSetting(handler, "FullLog"));
            Assert.False((bool)ReadInstanceSetting(handler, "IsMainTerminal"));
        }

        [Fact]
        public async Task BeforeRebootStopsInstance()
        {
            using var handler = await StartInstanceHandler(InstanceRule("1.0.0.0", "v8"));
            handler.TryStartInstance();

            // Stopping before a reboot must mark the single loaded instance as stopped and show a
            // warning in the Front.
            handler.BeforeReboot("test");

            Assert.True(((MefPluginInstanceHandler)handler).Instances.Single().IsStoped);
            Assert.Contains("WARNING: The plug-in instance is stopped before the reboot", Front.Operations.Messages);
        }

        [Fact]
        public async Task UpdateConfigWritesConfigFile()
        {
            using var handler = await StartInstanceHandler(InstanceRule("1.0.0.0", "v8"));
            handler.TryStartInstance();

            handler.UpdateConfig(new InstanceConfigurations { { "PluginInstance", Config } });

            Assert.Equal(Config, File.ReadAllText(InstanceConfigPath));
        }

        [Fact]
        public async Task HandlerChoosesNewestSupportedInstance()
        {
            // An extra instance folder next to Instance; the finally block deletes it so later
            // tests do not see it.
            var newer = Path.Combine(SettingsHelper.LocalPath, "NewerInstance");
            try
            {
                // With no instance rules, no version is allowed, so there is no instance to
                // choose.
                using (var handler = await StartInstanceHandler())
                    Assert.Null(handler.GetMaxVersionInstanceInfo());

                using (var handler = await StartInstanceHandler(InstanceRule("1.0.0.0", "v8")))
                {
                    Directory.CreateDirectory(newer);
                    var source = "[assembly: System.Reflection.AssemblyFileVersion(\"1.0.0.5\")] [assembly: System.Reflection.AssemblyProduct(\"Newer Instance\")]";
                    var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = Path.Combine(newer, "NewerInstance.dll") }, source);
                    Assert.False(result.Errors.HasErrors);
                    // The newer file on disk is passed over because no rule allows version
                    // 1.0.0.5.
                    Assert.Equal(new Version(1, 0, 0, 0), handler.GetMaxVersionInstanceInfo()?.Value);
                }

                using (var handler = await StartInstanceHandler(InstanceRule("1.0.0.0", "v8"), InstanceRule("1.0.0.5", "v8")))
                    Assert.Equal(new Version(1, 0, 0, 5), handler.GetMaxVersionInstanceInfo()?.Value);
            }
            finally
            {
                Directory.Delete(newer, true);
            }
        }

        [Fact]
        public async Task StartedInstanceIsReportedAndLicenceChangeRequestsReboot()
        {
            using var handler = await StartInstanceHandler(InstanceRule("1.0.0.0", "v8"));
            // The flag's starting value is left over from earlier tests, so the test waits for it
            // to change rather than for a fixed value.
            var isNeedReboot = SettingsHelper.IsNeedReboot;

            handler.TryStartInstance();

            // Polls up to 50 times at 100 ms, five seconds in all, because the report and the flag
            // change may finish after TryStartInstance returns.
            for (int i = 0; i < 50 && SettingsHelper.IsNeedReboot == isNeedReboot; i++)
                Thread.Sleep(100);
            Assert.Equal("1.0.0.0", Server.StartedInstanceVersion);
            Assert.NotEqual(isNeedReboot, SettingsHelper.IsNeedReboot);
        }
    }
}
