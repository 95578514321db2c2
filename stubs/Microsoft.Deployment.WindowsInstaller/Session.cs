// Stand-in for Windows Installer's DTF session (WiX's Microsoft.Deployment.WindowsInstaller, which wraps msi.dll
// and makes its Session from an MSI handle). Only what the custom action calls; on Windows WiX's own assembly takes its place.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    /// <summary>
    /// Only two members here; WiX's ActionResult also has Failure, among others.
    /// </summary>
    public enum ActionResult
    {
        Success,
        UserExit
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        /// <summary>
        /// An installer property; an unset one reads as "", as in Windows Installer.
        /// </summary>
        public string this[string property]
        {
            get => properties.TryGetValue(property, out var value) ? value : "";
            set => properties[property] = value;
        }

        /// <summary>
        /// Writes a line to the installer log, here standard output.
        /// </summary>
        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }
    }
}
