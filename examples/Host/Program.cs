using System;
using System.Security.Principal;

namespace Host
{
    /// <summary>
    /// Does the credential provider's part and no more: on an STA thread it creates the plug-in,
    /// asks it to authenticate the current user, and prints the result. Windows only.
    /// Usage: Host [usageScenario], where 1 is Logon (the default) and 2 is UnlockWorkstation.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                string sid = identity.User.Value;
                int usageScenario = args.Length > 0 ? int.Parse(args[0]) : (int)TelveTec.UsageScenario.Logon;

                new TelveTec.TelveTec().Authenticate(IntPtr.Zero, ref sid, identity.Token, usageScenario, false, out bool isAuthenticated);

                Console.WriteLine(isAuthenticated ? "Authenticated" : "Not authenticated");
                return isAuthenticated ? 0 : 1;
            }
        }
    }
}
