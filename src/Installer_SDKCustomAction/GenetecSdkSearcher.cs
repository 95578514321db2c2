/*
 * Finds an installed SDK folder for the MSI custom action, which turns the result into the
 * GENETEC_SDK_FOUND property and aborts the install when it is false. IsSdkInstalled first
 * resolves a candidate path and then validates it. Resolution tries the GSC_SDK environment
 * variable and falls back to the registry only if that variable is unset or names a missing
 * directory. In the registry it scans the Security Center key for subkeys named as versions. Every
 * decision is written to the MSI log through the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace Installer_SDKSearchCustomAction
{
    public static class GenetecSdkSearcher
    {        
        private const string InstallationRegistryKey = @"SOFTWARE\Genetec\Security Center\";

        private const string InstallationRegistryKeyX32Bit = @"SOFTWARE\Wow6432Node\Genetec\Security Center\";

        private const string SdkEnvironmentalVariable = @"GSC_SDK";

        private const string SdkInstallPathName = "Installation Path";

        /// <summary>
        /// Returns true only when a location was resolved and that directory still exists at
        /// validation time. False covers both the case where nothing was found and the case where
        /// the path is gone.
        /// </summary>
        public static bool IsSdkInstalled(Session session)
        {
            var sdkLocation = GetSdkLocation(session);
            return ValidateAndTraceSdkLocation(sdkLocation, session);
        }

        /// <summary>
        /// Finds the SDK path from the Security Center's registry.
        /// </summary>
        /// <remarks>
        /// Example: HKLM_x32\SOFTWARE\Genetec\Security Center\11.0.0.1619 Key: [Installation Path] Value: "C:\Program Files (x86)\Genetec Security Center 5.7"
        /// Example (version number without build number):HKLM_x32\SOFTWARE\Genetec\Security Center\5.7 :Key: [Installation Path] Value: "C:\Program Files (x86)\Genetec Security Center 5.7"
        /// </remarks>
        private static string GetLatestSdkLocationFromRegistry(string registryKeyName, Session session)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(registryKeyName))
            {
                if (registryKey == null)
                {
                    return null;
                }

                session.Log($"Looking inside the registry: {registryKey.Name}");

                IEnumerable<string> subKeyNames = registryKey.GetSubKeyNames();

                // Each subkey becomes either a (version, path) pair or null, and the nulls are
                // filtered out. A subkey is dropped when its name does not parse as a Version (for
                // example "Settings"), when it cannot be opened, when it lacks the Installation
                // Path value, or when that path is empty or is not an existing directory.
                List<Tuple<Version, string>> versionInfos = subKeyNames
                    .Select<string, Tuple<Version, string>>(subKeyName =>
                    {
                        if (!Version.TryParse(subKeyName, out var subVersion))
                        {
                            return null;
                        }

                        using (RegistryKey versionKey = registryKey.OpenSubKey(subKeyName))
                        {
                            if (versionKey == null)
                            {
                                session.Log($"ERROR: An error occurred while opening subkey '{subKeyName}' of registry key '{registryKey}'");
                                return null;
                            }

                            if (versionKey.GetValue(SdkInstallPathName) == null)
                            {
                                session.Log($"Key '{versionKey}' does not contain value '{SdkInstallPathName}', skipping...");
                                return null;
                            }

                            string installationPath = versionKey.GetValue(SdkInstallPathName).ToString();
                            if (!string.IsNullOrEmpty(installationPath) && Directory.Exists(installationPath))
                            {
                                session.Log($"The InstallationPath is found and the directory exists at: {installationPath} version: {subVersion}");
                                return new Tuple<Version, string>(subVersion, installationPath);
                            }

                            session.Log("The Installation path is invalid at: " + installationPath);
                        }

                        return null;
                    })
                    .Where(v => v != null)
                    .ToList();

                // Sorting by Version compares the numbers, so with subkeys "5.7" and "11.0.0.1619"
                // the path under 11.0.0.1619 wins, where string order would pick 5.7. When no
                // subkey qualifies, the result is null.
                return versionInfos.Any() ? versionInfos.OrderByDescending(v => v.Item1).FirstOrDefault()?.Item2 : null;
            }
        }

        /// <summary>
        /// Finds the SDK using 2 techniques: using the SDK Environmental Variable, using registry. If the user has not installed the SDK, MSI Installation will stop. If the user has
        /// set the environmental variable incorrectly, Registry is used.
        /// </summary>
        /// <param name="session">MSI Session.</param>
        /// <returns>Path to the SDK folder on the computer.</returns>
        private static string GetSdkLocation(Session session)
        {
            var sdkLocation = Environment.GetEnvironmentVariable(SdkEnvironmentalVariable);
            // The environment variable takes precedence over the registry even when the registry
            // lists a newer version. A variable that is set but points to a nonexistent folder is
            // not an error; the search just moves on to the registry.
            if (sdkLocation != null && Directory.Exists(sdkLocation))
            {
                session.Log("The Sdk folder location was found using the Environmental Variable GSC_SDK");
                return sdkLocation;
            }

            session.Log($"{SdkEnvironmentalVariable} environment variable not found or it contains an invalid value");

            // A 64-bit process must name Wow6432Node explicitly to read the 32-bit registry view.
            // A 32-bit process is redirected there from the plain path, so both branches read the
            // same data.
            string registryKeyString = Environment.Is64BitProcess ? InstallationRegistryKeyX32Bit : InstallationRegistryKey;
            string sdkLocationFromRegistry = GetLatestSdkLocationFromRegistry(registryKeyString, session);
            if (!string.IsNullOrEmpty(sdkLocationFromRegistry))
            {
                session.Log($"The Sdk folder location was found using the registry location {registryKeyString}");
                return sdkLocationFromRegistry;
            }

            session.Log($"Sdk folder location not found in the registry");
            session.Log("ERROR: Security Center SDK not found.");
            // A null result here makes ValidateAndTraceSdkLocation log the empty-location error
            // and return false.
            return null;
        }

        private static bool ValidateAndTraceSdkLocation(string sdkLocation, Session session)
        {

            session.Log("The SdkLocation is: " + sdkLocation);

            if (string.IsNullOrEmpty(sdkLocation))
            {
                session.Log(
                    "ERROR: the Sdk location found is empty. Ensure the Genetec Security Center SDK is installed.");
                return false;
            }

            // Both sources already required an existing directory. This branch is reached only if
            // the folder is removed between resolution and this check.
            if (!Directory.Exists(sdkLocation))
            {
                session.Log(
                    "ERROR: the Sdk folder on the computer does not exist. Ensure the Genetec Security Center SDK is installed.");
                return false;
            }

            return true;
        }

    }
}
