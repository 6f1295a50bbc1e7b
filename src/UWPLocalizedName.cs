namespace WindowUtil
{
    using System;
    using System.Text;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using Microsoft.Win32;
    using System.Linq;

    /// <summary>
    /// Resolves display names of packaged apps, either from a running process's image path or from
    /// the package repository keys in the registry.
    /// </summary>
    internal class UWPLocalizedName
    {
        [DllImport("shlwapi.dll", BestFitMapping = false, CharSet = CharSet.Unicode, ExactSpelling = true,
            ThrowOnUnmappableChar = true)]
        public static extern int SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, int cchOutBuf,
            IntPtr ppvReserved);
        public static string GetLocalizedUWPName(Process p)
        {
            var processPath = p.MainModule.FileName;
            var arrayPath = processPath.Split('\\');

            // Assumes the image sits four levels deep, so the fourth path segment is the package
            // full name; its text before the first underscore is used as the package name.
            var packageName = arrayPath[3].Split('_').First();
            var indString = "@{" + arrayPath[3] + "?ms-resource://" + packageName + "/Resources/AppName}";
            var outString = new StringBuilder(1024);
            var hresult = SHLoadIndirectString(indString, outString, outString.Capacity, IntPtr.Zero);
            // A nonzero HRESULT means the AppName resource did not resolve, so the AppName/Text
            // resource path is tried next.
            if (hresult != 0)
            {
                SHLoadIndirectString(indString.Replace("AppName}", "AppName/Text}"), outString, outString.Capacity,
                    IntPtr.Zero);
            }

            return outString.ToString();
        }

        internal static string GetAppLocalizedNameFromReg(string packageID)
        {
            var isSystem = WindowsIdentity.GetCurrent().IsSystem;
            var runningAsSystem = new RunningAsSystem();

            // Under the system account the current user's hives are not the console user's, so the
            // thread impersonates through the console session's explorer process before reading.
            if (isSystem)
            {
                var sessionId = RunningAsSystem.WTSGetActiveConsoleSessionId();
                var consoleUser = RunningAsSystem.GetUsername((int)sessionId, true);
                Console.WriteLine("ConsoleUser: " + consoleUser);
                var explorerPid = RunningAsSystem.GetExplorer((int)sessionId);
                runningAsSystem.ImpersonateUser(explorerPid);
                Console.WriteLine("impersonation: " + WindowsIdentity.GetCurrent().Name);
            }

            var baseKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default);
            // Checked first under HKCR, where the value name is ApplicationName; the HKCU fallback
            // reads DisplayName from the package key itself instead.
            var subKey = "Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\Repository\\Packages\\" + packageID + "\\App\\Capabilities";
            var exists = KeyExists(baseKey, subKey);
            var valueName = "ApplicationName";
            if (exists)
            {
                Program.DebugLog("Class root Regkey found");
            }
            else
            {
                baseKey.Close();
                Program.DebugLog("Class root Regkey not found, will check HKCU");
                baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
                subKey = "Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\Repository\\Packages\\" + packageID;
                if ( KeyExists(baseKey, subKey) )
                {
                    Program.DebugLog("Package found under HKCU");
                    valueName = "DisplayName";
                }
                else
                {
                    Program.DebugLog("Package not found under HKCU");
                    if (isSystem)
                    {
                        runningAsSystem.RevertImpersonation();
                    }

                    return "";
                }
            }
            var packageKey = baseKey.OpenSubKey(subKey, false);
            baseKey.Close();
            if (packageKey.GetValueNames().Contains(valueName))
            {
                // The stored value is an indirect string that SHLoadIndirectString resolves into
                // the localized text.
                var regDisplayname = packageKey.GetValue(valueName).ToString().ToLower();
                packageKey.Close();
                Program.DebugLog("DisplayName in reg: " + regDisplayname);
                var outString = new StringBuilder(1024);

                SHLoadIndirectString(regDisplayname, outString, outString.Capacity, IntPtr.Zero);
                var localizedName = outString.ToString();
                if (isSystem)
                {
                    var reverted = runningAsSystem.RevertImpersonation();
                    Console.WriteLine("Impersonating= " + !reverted);
                    Console.WriteLine("After impersonation: " + WindowsIdentity.GetCurrent().Name);
                }

                return localizedName;
            }

            packageKey.Close();
            if (isSystem)
            {
                runningAsSystem.RevertImpersonation();
            }

            return "";
        }

        /// <summary>
        /// A null from OpenSubKey means the key is absent or cannot be opened.
        /// </summary>
        private static bool KeyExists(RegistryKey baseKey, string subKeyName)
        {
            using (var regKey = baseKey.OpenSubKey(subKeyName))
            {
                return regKey != null;
            }
        }

        /// <summary>
        /// Always returns an empty string; the resolved name is only written to the console.
        /// </summary>
        public static string GetDisplayNameAsSystem()
        {
            var regDisplayname = "@{microsoft.windowscalculator_10.1804.11545.0_x64__8wekyb3d8bbwe? ms-resource://microsoft.windowscalculator/resources/appname}";
            var outString = new StringBuilder(1024);

            SHLoadIndirectString(regDisplayname, outString, outString.Capacity, IntPtr.Zero);
            var localizedName = outString.ToString();
            Console.WriteLine("Testing calc: " + localizedName);
            return "";
        }
    }
}
