/*
 * Registration is one value under the current user's Run key, named after the entry assembly and
 * holding its quoted path. The value's presence alone counts as registered, and the single
 * Instance reads and writes it.
 */
using Microsoft.Win32;
using System.Reflection;

namespace Evretix.Common
{
    /// <summary>
    /// Whether the program starts with Windows: its path under the current user's Run key.
    /// </summary>
    public class RegisterAtStartup
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static RegisterAtStartup Instance { get; } = new RegisterAtStartup();

        private static string Name => Assembly.GetEntryAssembly().GetName().Name;

        private RegisterAtStartup()
        {
        }

        public bool IsRegistered
        {
            get
            {
                // OpenSubKey gives null when the Run key is missing, which reads as not
                // registered.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                    return key?.GetValue(Name) != null;
            }
            set
            {
                // CreateSubKey opens the key writable, or creates it when it is missing.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The quotes keep a path with spaces as one command, and DeleteValue with
                    // false does not throw when the value is already gone.
                    if (value)
                        key.SetValue(Name, "\"" + Assembly.GetEntryAssembly().Location + "\"");
                    else
                        key.DeleteValue(Name, false);
                }
            }
        }
    }
}
