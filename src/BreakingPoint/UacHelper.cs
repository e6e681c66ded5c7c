using System;
using System.Security.Principal;
using Microsoft.Win32;

namespace BreakingPoint
{
    public static class UacHelper
    {
        private const string PolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

        /// <summary>
        /// UAC is switched on when the policy's EnableLUA is nonzero.
        /// </summary>
        public static bool IsUacEnabled
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PolicyKey))
                {
                    return key != null && Convert.ToInt32(key.GetValue("EnableLUA", 0)) != 0;
                }
            }
        }

        /// <summary>
        /// Under UAC only an elevated process holds the Administrators role.
        /// </summary>
        public static bool IsProcessElevated
        {
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }
    }
}
