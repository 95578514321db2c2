/*
 * Tests the SDK search custom action by staging its two inputs: the GSC_SDK environment variable
 * and Security Center version keys under the Genetec registry key. Each test then runs the action
 * through Run and checks the result, the GENETEC_SDK_FOUND property, the logged output and the
 * caption of any message box. The static constructor points Mono's registry at a temp folder
 * before any registry use, and the instance constructor clears both inputs before every test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace Installer_SDKSearchCustomAction.Tests
{
    // One class: its tests share the process's environment and registry, so xunit runs them one at a time.
    public class CustomActionsTests
    {
        /// <summary>
        /// A new Guid per run means no folder from an earlier run can make a path exist.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "gsc-sdk-tests-" + Guid.NewGuid());

        // Security Center writes its keys to the 32-bit registry view, which a 64-bit process sees under Wow6432Node.
        private static readonly string GenetecKey = Environment.Is64BitProcess ? @"SOFTWARE\Wow6432Node\Genetec" : @"SOFTWARE\Genetec";

        static CustomActionsTests()
        {
            // Mono's registry in files, read from here from the first registry use on: the machine's store is never touched.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        public CustomActionsTests()
        {
            // Each test starts with neither the variable nor the key.
            Environment.SetEnvironmentVariable("GSC_SDK", null);
            // With false, a missing key throws no exception, as on the first test.
            Registry.LocalMachine.DeleteSubKeyTree(GenetecKey, false);
        }

        private static string Folder(string name)
        {
            // Creating the folder is what makes a path count as existing; tests that pass
            // Path.Combine without it model an uninstalled version.
            return Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
        }

        private static void AddVersion(string version, string installationPath)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(GenetecKey + @"\Security Center\" + version))
            {
                // Null leaves the version key with no Installation Path value, as the 13.0 case
                // needs.
                if (installationPath != null)
                {
                    key.SetValue("Installation Path", installationPath);
                }
            }
        }

        /// <summary>
        /// Runs the custom action as Windows Installer does, and closes the message box it shows, if any, whose caption it gives.
        /// </summary>
        private static ActionResult Run(Session session, out string log, out string shownCaption)
        {
            string caption = null;
            var running = true;
            var closer = new Thread(() =>
            {
                // The loop ends once a caption is taken or Run clears running.
                while (caption == null && Volatile.Read(ref running))
                {
                    Thread.Sleep(100);
                    // Every 100 ms the first open form is taken to be the message box.
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault();
                    if (box != null)
                    {
                        // Invoke reads Text on the form's own thread and waits; BeginInvoke only
                        // queues the close, so this thread doesn't block on the modal box.
                        caption = (string)box.Invoke(new Func<string>(() => box.Text));
                        box.BeginInvoke(new Action(box.Close));
                    }
                }
            }) { IsBackground = true };
            closer.Start();
            var saved = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return CustomActions.SearchGenetecSdk(session);
            }
            finally
            {
                // The finally restores the console even if the action throws.
                Console.SetOut(saved);
                log = output.ToString();
                Volatile.Write(ref running, false);
                // Joining after clearing running makes caption final before it is copied out.
                closer.Join();
                shownCaption = caption;
            }
        }

        [Fact]
        public void SdkFoundByEnvironmentVariable()
        {
            Environment.SetEnvironmentVariable("GSC_SDK", Folder("env-sdk"));
            var session = new Session();

            Assert.Equal(ActionResult.Success, Run(session, out _, out var caption));
            Assert.Equal("1", session["GENETEC_SDK_FOUND"]);
            Assert.Null(caption);
        }

        [Fact]
        public void NewestVersionWithAnExistingFolderIsFoundInTheRegistry()
        {
            // The variable names a folder that doesn't exist, so the result must come from the
            // registry.
            Environment.SetEnvironmentVariable("GSC_SDK", Path.Combine(Root, "no-such-folder"));
            AddVersion("5.7", Folder("5.7"));
            AddVersion("11.0.0.1619", Folder("11.0.0.1619"));
            AddVersion("12.0", Path.Combine(Root, "uninstalled"));
            AddVersion("13.0", null);
            var session = new Session();

            // The test expects 11.0.0.1619 over 5.7, so versions compare as numbers, not text;
            // 12.0 has no folder and 13.0 no path.
            Assert.Equal(ActionResult.Success, Run(session, out var log, out _));
            Assert.Equal("1", session["GENETEC_SDK_FOUND"]);
            Assert.Contains("The SdkLocation is: " + Path.Combine(Root, "11.0.0.1619") + Environment.NewLine, log);
        }

        [Fact]
        public void MissingSdkShowsTheErrorAndAbortsTheInstallation()
        {
            // Only an uninstalled 5.7 and a non-numeric "Latest" key exist, and the test expects
            // no SDK despite the Latest folder.
            AddVersion("5.7", Path.Combine(Root, "uninstalled"));
            AddVersion("Latest", Folder("Latest"));
            var session = new Session();

            Assert.Equal(ActionResult.UserExit, Run(session, out _, out var caption));
            Assert.Equal("0", session["GENETEC_SDK_FOUND"]);
            Assert.Equal("Missing Genetec SDK", caption);
        }
    }
}
