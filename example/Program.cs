using System;
using Installer_SDKSearchCustomAction;
using Microsoft.Deployment.WindowsInstaller;

namespace SearchGenetecSdk
{
    /// <summary>
    /// Does Windows Installer's part: makes a session and runs the custom action as the installation would.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Exits 0 only on Success, so a calling script can tell whether the SDK was found.
        /// </summary>
        public static int Main()
        {
            var session = new Session();
            ActionResult result = CustomActions.SearchGenetecSdk(session);
            Console.WriteLine($"{result} GENETEC_SDK_FOUND={session["GENETEC_SDK_FOUND"]}");
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
