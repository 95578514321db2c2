using System;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;

namespace Installer_SDKSearchCustomAction
{
    public class CustomActions
    {
        /// <summary>
        /// Searches for the Genetec SDK and sets the GENETEC_SDK_FOUND property; aborts the installation when it is missing
        /// </summary>
        /// <param name="session">MSI Session.</param>
        /// <returns>Success when the SDK is found, otherwise UserExit.</returns>
        [CustomAction]
        public static ActionResult SearchGenetecSdk(Session session)
        {
            session.Log("Start of SearchGenetecSdk Custom Action");

            var result = ActionResult.Success;
            if (GenetecSdkSearcher.IsSdkInstalled(session))
            {
                // The property is written on both branches so later conditions can test for "1" or
                // "0".
                session["GENETEC_SDK_FOUND"] = "1";
            }
            else
            {
                session["GENETEC_SDK_FOUND"] = "0";

                const string message = @"The Genetec SDK is not installed on this host. You must install the Genetec SDK (same version as your Security Center installation) before installing this package. The installation will be aborted.";
                const string caption = "Missing Genetec SDK";

                // No owner window is passed, so DefaultDesktopOnly places the box on the active
                // desktop.
                MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                // UserExit ends the install as a user cancellation rather than as a failure.
                result = ActionResult.UserExit;
            }

            session.Log("End of SearchGenetecSdk Custom Action");
            return result;
        }
    }
}
