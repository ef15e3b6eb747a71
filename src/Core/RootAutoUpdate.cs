/*
 * Reads and sets one policy DWORD under HKEY_LOCAL_MACHINE. IsDisabled reports true only when the
 * value exists and converts to exactly 1; a missing key or value counts as enabled. Disable and
 * Enable create the key if it is absent and write 1 or 0.
 */
using System;
using Microsoft.Win32;

namespace SslChain.Core
{
    /// <summary>
    /// 自动根更新开关：HKLM\SOFTWARE\Policies\...\AuthRoot\DisableRootAutoUpdate。
    /// Disable 置 1，Enable 置 0。
    /// </summary>
    public static class RootAutoUpdate
    {
        private const string KeyPath = @"SOFTWARE\Policies\Microsoft\SystemCertificates\AuthRoot";
        private const string ValueName = "DisableRootAutoUpdate";

        public static bool IsDisabled()
        {
            // Opened read-only, so the check works without write access to the key.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(KeyPath, false))
            {
                if (k == null) return false;
                object v = k.GetValue(ValueName);
                return v != null && Convert.ToInt32(v) == 1;
            }
        }

        public static void Disable()
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(KeyPath))
                k.SetValue(ValueName, 1, RegistryValueKind.DWord);
        }

        public static void Enable()
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(KeyPath))
                k.SetValue(ValueName, 0, RegistryValueKind.DWord);
        }
    }
}
