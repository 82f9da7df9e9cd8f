/*
 * Declares COM-visible authentication enums and an interface whose one method takes a window
 * handle, an in-out SID marshaled as a wide string, a token pointer, a scenario as an int and a
 * remote flag, and reports the result through an out bool.
 */
using System;
using System.Runtime.InteropServices;

namespace TelveTec
{
    public enum UsageScenario
    {
        Invalid = 0,
        Logon,
        UnlockWorkstation,
        ChangePassword,
        CredUI,
        PLAP
    }

    public enum Result
    {
        Unknown = 0,
        Success,
        Error,
        Timeout,
        PolicyViolation
    }

    [
        ComVisible(true),
        Guid("12CCB8A8-661E-4C9E-B6FB-6173F127A5AA")
    ]
    public interface ITelveTec
    {
        [
            DispId(1)
        ]
        void Authenticate(
            [In] IntPtr parentWindowHandle,
            [
                In,
                Out,
                MarshalAs(
                    UnmanagedType.LPWStr
                )
            ] ref string sid,
            [In] IntPtr token,
            [In] int usageScenarioValue,
            [In] bool isRemote,
            [Out] out bool isAuthenticated);
    }
}
